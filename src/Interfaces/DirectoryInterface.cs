/*
 * Endpoints under "/Directory" for browsing and uploading into the user directory configured as
 * userDir. Tree returns the nested folder structure as JSON, and List returns the files of one
 * folder. Upload checks a form post through Validate before Save writes the single file. List and
 * Validate both call IsUnderUserDir, so a requested path that resolves outside userDir is refused,
 * and all JSON here is assembled as text by DirNode and FileNode.
 */
using FileServer.Common;
using FileServer.Features;
using Microsoft.AspNetCore.Server.IIS.Core;
using System.Collections.Generic;
using System.Reflection.Metadata;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace FileServer.Interfaces {
  [API("/Directory", API.HttpMethod.GET)]
  public class DirectoryInterface: BaseInterface {
    public DirectoryInterface(IConfiguration conf) : base(conf) { }

    [API(API.HttpMethod.NONE)]
    public string Test() {
      return "Test 345";
    }
    // 相对于UserSettings.UserDir的目录树
    [API(API.HttpMethod.NONE)]
    public string Tree() {
      string dir = conf["userDir"]!;
      return new DirNode(dir).ToJsonString()
        .Replace(dir, "\\").Replace('/', '\\').Replace(@"\\", @"\").Replace(@"\", @"/");
    }
    // 指定UserSettings.UserDir下的目录路径（子目录 "xxx"; 上级目录 <=dir/..）
    [API(API.HttpMethod.NONE), ApiTest("dir=shared")]
    public string List(string dir) {
      string path = conf["userDir"] + "/" + dir;
      if (IsUnderUserDir(path) && Directory.Exists(path)) {
        StringBuilder sb = new(2000);
        Directory.GetFiles(path).ToList().ForEach(f => sb.AppendLine(new FileNode(f).ToJsonString()));
        // Each file gives one JSON object per line; trimming and turning newlines into commas
        // yields "[{...},{...}]", or "[]" for an empty folder.
        string s = $"[{sb.ToString().Trim().Replace('\n', ',')}]";
        Logger.Info(this, s);
        return s;
      }
      throw new Exception("Directory not found!");
    }
    // 上传一个文件到指定目录中
    [API(API.HttpMethod.POST), ApiTest("dir=shared")]
    public async Task<bool> Upload(HttpRequest req) {
      string? dir = req.Form["dir"];
      string? pwd = req.Headers["PWD"];
      if (!Validate(dir!, pwd!, req.Form.Files, out string msg)) {
        throw new Exception(msg);
      }
      return await Save(req.Form.Files[0], dir!);
    }
    private bool Validate(string dir, string pwd, IFormFileCollection files, out string msg) {
      // Checks run in order and the first failure sets the message; it returns true only when
      // every check passes, and null form values are caught by the empty checks.
      msg = "";
      if (string.IsNullOrEmpty(dir)) {
        msg = "需要指定保存路径dir。";
      } else if (string.IsNullOrEmpty(pwd)) {
        msg = "需要PWD。";
      } else if (!ValidatePWD(pwd)) {
        msg = "PWD错误。";
      } else if (!IsUnderUserDir(conf["userDir"] + "/" + dir) || !Directory.Exists(conf["userDir"] + "/" + dir)) {
        Logger.Info(this,$"路径 '{conf["userDir"]}/{dir}' 不存在.");
        msg = $"路径{dir}不存在!";
      } else if (files.Count == 0) {
        msg = "需要指定一个文件file。";
      } else if (files.Count > 1) {
        msg = "不支持批量上传多个文件。";
      } else if (!ValidateFileType(files[0])) {
        msg = "不允许上传此类文件。";
      } else {
        return true;
      }
      return false;
    }
    private bool IsUnderUserDir(string path) {
      string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(conf["userDir"] + "/"));
      string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
      var cmp = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
      // The separator is appended so that a sibling such as "uroot2" does not count as being under
      // "uroot"; "uroot/../x" fails because GetFullPath resolves the dots first.
      string prefix = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
      return full.Equals(root, cmp) || full.StartsWith(prefix, cmp);
    }
    private bool ValidatePWD(string pwd) {
      // 验证有效期为当前小时，上一小时(-256)
      var dateStamp = DateTime.Now.Day | (DateTime.Now.Hour << 8);
      var p = dateStamp.ToString("X4");
      return pwd.ToUpper() == p || pwd.ToUpper() == (dateStamp - 256).ToString("X4");
    }
    private bool ValidateFileType(IFormFile file) {
      // With Allowed set to "txt,jpg" the list becomes ".txt.jpg." and ext ".txt." matches; the
      // trailing dot stops ".tx." from matching, and a name without an extension gives "." which
      // is refused.
      string allowed = ("," + conf["Allowed"]!.ToLower() + ",").Replace(",", ".");
      string ext = Path.GetExtension(file.FileName).ToLower() + ".";
      return ext != "." && allowed.Contains(ext);
    }
    private async Task<bool> Save(IFormFile file, string dir) {
      // GetFileName drops any folder part of the uploaded name.
      var path = $"{conf["userDir"]}/{dir}/{Path.GetFileName(file.FileName)}";
      // An existing file is moved aside to ".deleted" while the new one is written, and that
      // backup is removed afterwards.
      if (File.Exists(path)) {
        if (File.Exists(path + ".deleted")) {
          File.Delete(path + ".deleted");
        }
        File.Move(path, path + ".deleted");
      }
      using(var stream = new FileStream(path, FileMode.Create)) {
        await file.CopyToAsync(stream);
      }
      if (File.Exists(path + ".deleted")) {
        File.Delete(path + ".deleted");
      }
      return true;
    }


    private class DirNode {
      public string Name { get; private set; } = "";
      public string Path { get; private set; } = "";
      public DirNode? Parent { get; private set; }
      public List<DirNode> Children { get; private set; } = new();

      DirNode() { }
      /// <summary>
      /// Builds the whole tree recursively and copies the root's values onto this instance; a
      /// missing directory throws DirectoryNotFoundException.
      /// </summary>
      public DirNode(string dir) {
        DirNode n = GetDirTree(dir);
        Name = n.Name;
        Path = n.Path;
        Parent = n.Parent;
        Children = n.Children;
      }
      public string ToJsonString() {
        if (Children.Count == 0) {
          // A folder without subfolders serializes Children as null rather than as an empty array.
          return $"{{ \"Path\": \"{Path}\", \"Name\": \"{Name}\", \"Children\": null }}";
        }
        StringBuilder sb = new(2000);
        Children.ForEach(n=>sb.AppendLine(n.ToJsonString()));
        return $"{{ \"Path\": \"{Path}\", \"Name\": \"{Name}\", \"Children\": [{sb.ToString().Trim().Replace("\n", ",")}] }}";
      }
      private void AppendChild(DirNode node) {
        node.Parent = this;
        Children.Add(node);
      }
      private DirNode GetDirTree(string dir) {
        if (Directory.Exists(dir)) {
          var node = new DirNode {
            Name = new DirectoryInfo(dir).Name,
            Path = dir
          };
          Directory.GetDirectories(dir).ToList().ForEach(d => node.AppendChild(GetDirTree(d)));
          return node;
        }
        throw new DirectoryNotFoundException(dir);
      }
    }
    private class FileNode {
      public bool Folder { get; set; }
      public string Name { get; set; }
      public long Length { get; set; }
      public DateTime CreationTime { get; set; }
      public DateTime LastWriteTime { get; set; }
      // 文件:Length
      public FileNode(string filePath) {
        Folder = Directory.Exists(filePath);
        Name = Path.GetFileName(filePath);
        // Length and the two times stay at their defaults unless the path is an existing file.
        if (File.Exists(filePath)) {
          var f = new FileInfo(filePath);
          Length = f.Length;
          CreationTime = f.CreationTime;
          LastWriteTime = f.LastWriteTime;
        }
      }
      public string ToJsonString() {
        return $"{{ \"Folder\": {(Folder? "true": "false")}, \"Name\": \"{JsonEncodedText.Encode(Name, JavaScriptEncoder.UnsafeRelaxedJsonEscaping)}\", \"Length\": {Length}, \"CreationTime\": \"{CreationTime:yyMMdd HH:mm:ss}\", \"LastWriteTime\": \"{LastWriteTime:yyMMdd HH:mm:ss}\" }}";
      }
    }
  }
}
