/*
 * Starts the built FileServer as a separate dotnet process on a free loopback port with a
 * temporary content root, then checks its HTTP endpoints from outside: startup logging, the API
 * list, directory tree and listing, upload, download, HTML link stamping and static files. xUnit's
 * class fixture makes all tests in ServerTests share that one process and folder, so files one
 * test creates are visible to the others. Failures come back as 500 responses with the exception
 * message as plain text, which AssertError checks.
 */
using System.Diagnostics;
using System.Text.Json;

namespace FileServer.Tests {
  // 像用户那样启动编译好的程序：Development 环境，临时 contentRoot 中放 appsettings.json、wwwroot 和 uroot
  public class ServerFixture : IDisposable {
    public string Root { get; } = Directory.CreateTempSubdirectory("fileserver-").FullName;
    public HttpClient Http { get; }
    private readonly Process proc;

    public ServerFixture() {
      string src = Path.Combine(Repo.Dir, "src");
      // The server reads its settings, pages and user files from this copy, so tests can change
      // files without touching the repository.
      File.Copy(Path.Combine(src, "appsettings.json"), Path.Combine(Root, "appsettings.json"));
      Repo.CopyDir(Path.Combine(src, "wwwroot"), Path.Combine(Root, "wwwroot"));
      Repo.CopyDir(Path.Combine(src, "uroot"), Path.Combine(Root, "uroot"));
      string url = $"http://127.0.0.1:{Repo.FreePort()}";
      proc = Process.Start(new ProcessStartInfo("dotnet") {
        ArgumentList = { Path.Combine(AppContext.BaseDirectory, "FileServer.dll"), "--environment", "Development", "--contentRoot", Root, "--urls", url },
        WorkingDirectory = Root
      })!;
      Http = new HttpClient { BaseAddress = new Uri(url) };
      // Blocks the constructor until /Version answers, so no test runs before the server is
      // listening.
      Repo.WaitFor(Http, "/Version").Wait();
    }
    public void Dispose() {
      // Kills the whole process tree and waits for it to exit, so the folder is removed only after
      // the server has stopped.
      proc.Kill(true);
      proc.WaitForExit();
      Directory.Delete(Root, true);
    }
  }

  public class ServerTests : IClassFixture<ServerFixture> {
    private readonly HttpClient http;
    private readonly string root;
    public ServerTests(ServerFixture server) {
      http = server.Http;
      root = server.Root;
    }

    // ExceptionHandler：500、text/plain、异常消息
    private static async Task AssertError(HttpResponseMessage resp, string msg) {
      Assert.Equal(500, (int)resp.StatusCode);
      Assert.Equal("text/plain", resp.Content.Headers.ContentType?.MediaType);
      Assert.Equal(msg, await resp.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Start_LogsSettings_VersionAnswersName() {
      Assert.Equal("FileServer", await http.GetStringAsync("/Version"));
      string log = File.ReadAllText(Path.Combine(root, "FileServer.log"));
      // The logged address is the fixed text expected here, not the random port passed in --urls.
      Assert.Contains("==== FileServer starting at [http://localhost:6000] ====", log);
      Assert.Contains($"baseDir: {root}\r\n", log);
      Assert.Contains($"webDir: {Path.Combine(root, "wwwroot")}\r\n", log);
    }

    [Fact]
    public async Task ApiList_NamesEveryMappedMethod() {
      var apis = JsonSerializer.Deserialize<string[]>(await http.GetStringAsync("/ApiList"))!;
      string[] expected = { "GET:/Directory/Test", "GET:/Directory/Tree", "GET:/Directory/List:dir=shared", "POST:/Directory/Upload:dir=shared", "GET:/Download:url=/shared/~1.txt" };
      // Both sides are sorted, so only the set of entries matters, not the order the server lists
      // them in.
      Assert.Equal(expected.Order(), apis.Order());
    }

    [Fact]
    public async Task Test_Answers() {
      Assert.Equal("Test 345", await http.GetStringAsync("/Directory/Test"));
    }

    [Fact]
    public async Task Tree_PathsRelativeToUroot() {
      Directory.CreateDirectory(Path.Combine(root, "uroot", "shared", "sub"));
      var tree = JsonDocument.Parse(await http.GetStringAsync("/Directory/Tree")).RootElement;
      Assert.Equal("/", tree.GetProperty("Path").GetString());
      // Expects shared to be the first child of the root.
      var shared = tree.GetProperty("Children")[0];
      Assert.Equal("/shared", shared.GetProperty("Path").GetString());
      Assert.Equal("/shared/sub", shared.GetProperty("Children")[0].GetProperty("Path").GetString());
    }

    [Fact]
    public async Task List_FilesOfFolder_OutsideUrootRefusedAndLogged() {
      var files = JsonDocument.Parse(await http.GetStringAsync("/Directory/List?dir=shared")).RootElement;
      Assert.Contains(files.EnumerateArray(), f => f.GetProperty("Name").GetString() == "~1.txt" && !f.GetProperty("Folder").GetBoolean());
      // A parent-relative dir and a missing one get the same message, and the failure is also
      // written to the server log as an error line.
      await AssertError(await http.GetAsync("/Directory/List?dir=.."), "Directory not found!");
      await AssertError(await http.GetAsync("/Directory/List?dir=missing"), "Directory not found!");
      Assert.Matches(@" E \S+: /Directory/List Directory not found!\r\n", File.ReadAllText(Path.Combine(root, "FileServer.log")));
    }

    private Task<HttpResponseMessage> Upload(string pwd, string dir, string name, string content) {
      var req = new HttpRequestMessage(HttpMethod.Post, "/Directory/Upload") {
        Content = new MultipartFormDataContent { { new StringContent(dir), "dir" }, { new StringContent(content), "file", name } }
      };
      req.Headers.Add("PWD", pwd);
      return http.SendAsync(req);
    }

    [Fact]
    public async Task Upload_SavesAndReplaces_ValidateRefuses() {
      // For example, on day 7 at 13:00 the value is 7 | (13 << 8) = 0x0D07, written as "0d07".
      string pwd = (DateTime.Now.Day | (DateTime.Now.Hour << 8)).ToString("x4"); // 当前小时的日期戳
      Assert.Equal("true", await (await Upload(pwd, "shared", "up.txt", "one")).Content.ReadAsStringAsync());
      // Uploading the same name again replaces the file, which then holds the second content.
      Assert.Equal("true", await (await Upload(pwd, "shared", "up.txt", "two")).Content.ReadAsStringAsync());
      Assert.Equal("two", File.ReadAllText(Path.Combine(root, "uroot", "shared", "up.txt")));
      await AssertError(await Upload("0000", "shared", "up.txt", "x"), "PWD错误。");
      await AssertError(await Upload(pwd, "../..", "up.txt", "x"), "路径../..不存在!");
      await AssertError(await Upload(pwd, "shared", "up.exe", "x"), "不允许上传此类文件。");
      // A name with no extension is refused in the same way as a blocked one.
      await AssertError(await Upload(pwd, "shared", "up", "x"), "不允许上传此类文件。");
    }

    [Fact]
    public async Task Download_FileAsAttachment_OutsideUrootRefused() {
      var resp = await http.GetAsync("/Download?url=/shared/~1.txt");
      Assert.Equal(File.ReadAllText(Path.Combine(root, "uroot", "shared", "~1.txt")), await resp.Content.ReadAsStringAsync());
      // The plain filename parameter carries the tilde percent-encoded, while filename* keeps it
      // as UTF-8.
      Assert.Equal("attachment; filename=%7e1.txt; filename*=UTF-8''~1.txt", resp.Content.Headers.GetValues("Content-Disposition").Single());
      // A path climbing out of uroot is answered as not found.
      await AssertError(await http.GetAsync("/Download?url=/../appsettings.json"), "File '/../appsettings.json' not found.");
    }

    [Fact]
    public async Task HtmlPages_StampExistingLinks_MissingPageRefused() {
      string css = Path.Combine(root, "wwwroot", "site.css");
      // The stamp is the css file's write time in whole seconds since a fixed reference point.
      int v = Convert.ToInt32((File.GetLastWriteTime(css) - new DateTime(2022, 5, 1)).TotalSeconds);
      Assert.Contains($"href=\"site.css?v{v}\"", await http.GetStringAsync("/index.html"));
      File.WriteAllText(Path.Combine(root, "wwwroot", "t.html"), "<script src='missing.js'></script><link href='site.css'>");
      // Only links to files that exist get the ?v stamp; missing.js stays as written.
      Assert.Equal($"<script src='missing.js'></script><link href='site.css?v{v}'>", await http.GetStringAsync("/t.html"));
      await AssertError(await http.GetAsync("/nope.html"), "File Not Found!");
    }

    [Fact]
    public async Task StaticFiles_ServedFromWwwroot() {
      Assert.Equal(File.ReadAllText(Path.Combine(root, "wwwroot", "site.css")), await http.GetStringAsync("/site.css"));
    }
  }
}
