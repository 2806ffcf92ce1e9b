/*
 * Helpers shared by the process-based fixtures: locating the repository, picking a free TCP port,
 * copying a folder tree and polling until a started server answers.
 */
using System.Net;
using System.Net.Sockets;

namespace FileServer.Tests {
  // 测试共用：仓库路径、空闲端口、目录复制、等待服务就绪
  static class Repo {
    public static readonly string Dir = Find(AppContext.BaseDirectory);
    /// <summary>
    /// Walks up from the test output folder until a folder holds the solution file.
    /// </summary>
    static string Find(string dir) => File.Exists(Path.Combine(dir, "FileServer.slnx")) ? dir : Find(Path.GetDirectoryName(dir)!);

    public static int FreePort() {
      var l = new TcpListener(IPAddress.Loopback, 0);
      // Binding port 0 lets the OS pick a free port, and the listener is stopped so the server
      // process can bind it.
      l.Start();
      int port = ((IPEndPoint)l.LocalEndpoint).Port;
      l.Stop();
      return port;
    }
    public static void CopyDir(string from, string to) {
      foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories)) {
        string target = Path.Combine(to, Path.GetRelativePath(from, f));
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Copy(f, target);
      }
    }
    public static async Task WaitFor(HttpClient http, string path) {
      // 300 tries with 200 ms pauses allow roughly a minute, and refused connections throw and are
      // retried.
      for (int i = 0; i < 300; i++) {
        try {
          if ((await http.GetAsync(path)).IsSuccessStatusCode) { return; }
        } catch (HttpRequestException) { }
        await Task.Delay(200);
      }
      throw new TimeoutException(path);
    }
  }
}
