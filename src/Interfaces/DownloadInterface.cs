/*
 * Serves a file under userDir as an attachment at "/Download", taking its relative path from the
 * url query value and refusing paths that resolve outside userDir or that name no file.
 */
using FileServer.Features;
using System.Text;
using System.Web;

namespace FileServer.Interfaces {
  public class DownloadInterface : BaseInterface {
    public DownloadInterface(IConfiguration conf) : base(conf) { }

    // 下载文件
    [API("/Download"), ApiTest("url=/shared/~1.txt")]
    public Task Download(HttpResponse resp, string url) {
      resp.ContentType = "application/octet-stream";
      // Sends the name both URL-encoded in filename and percent-encoded as UTF-8 in filename*, for
      // clients that read either form.
      resp.Headers["Content-Disposition"] = "attachment; filename=" + HttpUtility.UrlEncode(Path.GetFileName(url), Encoding.UTF8) + "; filename*=UTF-8''" + Uri.EscapeDataString(Path.GetFileName(url));
      string path = conf["userDir"] + "/" + url;
      if (IsUnderUserDir(path) && File.Exists(path)) {
        resp.ContentLength = new FileInfo(path).Length;
        // The returned task streams the file, and ContentLength is set from the file size before
        // it starts.
        return resp.SendFileAsync(path);
      } else {
        throw new Exception($"File '{url}' not found.");
      }
    }
    private bool IsUnderUserDir(string path) {
      string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(conf["userDir"] + "/"));
      string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
      var cmp = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
      string prefix = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
      return full.Equals(root, cmp) || full.StartsWith(prefix, cmp);
    }
  }
}
