/*
 * Runs the web/ site copy under the start.sh script and drives its Explorer.asmx web service with
 * hand-built SOAP 1.1 requests. The fixture copies a fixed list of site files into Root/site, so
 * the site folder's parent, Root, is the area the service browses and writes. Every test except
 * the anonymous checks logs in on its own HttpClient, whose session cookie then authorizes later
 * calls. All tests share one site process and create distinctly named files under Root.
 */
using System.Diagnostics;
using System.Text;
using System.Xml.Linq;

namespace FileServer.Tests {
  // web/ 站点的临时副本（Root/site），由 web/start.sh 以 fastcgi-mono-server4 + nginx 提供服务；根目录为 Root
  public class SiteFixture : IDisposable {
    public string Root { get; } = Directory.CreateTempSubdirectory("site-").FullName;
    public string Site => Path.Combine(Root, "site");
    public Uri Url { get; } = new($"http://127.0.0.1:{Repo.FreePort()}");
    private readonly Process proc;

    public SiteFixture() {
      string web = Path.Combine(Repo.Dir, "web");
      // Only these files are copied, and a missing one makes File.Copy throw before the site
      // starts.
      foreach (var name in new[] { "Explorer.asmx", "_Default.aspx", "Web.config", "rfsdb.ini", "bin/FileServer.dll", "backup/.gitkeep" }) {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Site, name))!);
        File.Copy(Path.Combine(web, name), Path.Combine(Site, name));
      }
      var start = new ProcessStartInfo("bash") {
        ArgumentList = { Path.Combine(web, "start.sh"), Site, Url.Port.ToString(), Repo.FreePort().ToString() }
      };
      // Programs that honour TMPDIR put their temporary files under Root, so those files are
      // removed along with it.
      start.Environment["TMPDIR"] = Root;
      proc = Process.Start(start)!;
      Repo.WaitFor(new HttpClient { BaseAddress = Url }, "/_Default.aspx").Wait();
    }
    public void Dispose() {
      proc.Kill(true);
      proc.WaitForExit();
      Directory.Delete(Root, true);
    }
  }

  public class SiteTests : IClassFixture<SiteFixture> {
    /// <summary>
    /// Ns is the namespace of the service's request and response elements; Soap is the envelope
    /// namespace.
    /// </summary>
    private static readonly XNamespace Ns = "http://tempuri.org/", Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private readonly SiteFixture site;
    public SiteTests(SiteFixture site) => this.site = site;

    // SOAP 1.1 调用，返回 Body 中的应答或 Fault 元素
    private async Task<XElement> Call(HttpClient client, string method, params (string Name, object Value)[] args) {
      var envelope = new XElement(Soap + "Envelope", new XElement(Soap + "Body",
        new XElement(Ns + method, args.Select(a => new XElement(Ns + a.Name, a.Value)))));
      var req = new HttpRequestMessage(HttpMethod.Post, "/Explorer.asmx") {
        Content = new StringContent(envelope.ToString(), Encoding.UTF8, "text/xml")
      };
      // The SOAP 1.1 action header is the namespace plus the method name, in quotes.
      req.Headers.Add("SOAPAction", $"\"http://tempuri.org/{method}\"");
      var resp = await client.SendAsync(req);
      // The body is parsed whatever the HTTP status, because faults also come back as a Fault
      // element inside the Body.
      return XElement.Parse(await resp.Content.ReadAsStringAsync()).Element(Soap + "Body")!.Elements().First();
    }
    // 结果值；Fault 时为 faultstring
    private async Task<string> Text(HttpClient client, string method, params (string, object)[] args) {
      var e = await Call(client, method, args);
      // faultstring is unqualified inside Fault; on success the first child of the response
      // element holds the result.
      return e.Name == Soap + "Fault" ? e.Element("faultstring")!.Value : e.Elements().First().Value;
    }
    private async Task<string[]> Items(HttpClient client, string method, string dir) =>
      (await Call(client, method, ("dir", dir))).Elements().First().Elements().Select(e => e.Value).ToArray();
    private async Task<HttpClient> LoggedIn() {
      var client = new HttpClient { BaseAddress = site.Url }; // 保留会话 cookie
      Assert.Equal("true", await Text(client, "Login", ("userName", "admin"), ("password", "admin123")));
      return client;
    }
    private string InRoot(string name) => Path.Combine(site.Root, name);

    [Fact]
    public async Task Login_ChecksRfsdb_OtherMethodsNeedIt() {
      var client = new HttpClient { BaseAddress = site.Url };
      Assert.Contains("Invalid login token", await Text(client, "GetRootPath"));
      // Without Login, calls fault with the token message, while a wrong password returns false
      // rather than a fault.
      Assert.Equal("false", await Text(client, "Login", ("userName", "admin"), ("password", "wrong")));
      Assert.Contains("Invalid login token", await Text(client, "GetChildFiles", ("dir", site.Root)));
    }

    [Fact]
    public async Task GetRootPath_FolderHoldingSite() {
      Assert.Equal(site.Root, await Text(await LoggedIn(), "GetRootPath"));
    }

    [Fact]
    public async Task Browse_ChildDirsAndFiles_OutsideRootRefused() {
      var client = await LoggedIn();
      Directory.CreateDirectory(InRoot("b/sub"));
      File.WriteAllText(InRoot("b/f.txt"), "f");
      Assert.Equal(new[] { InRoot("b/sub") }, await Items(client, "GetChildDirs", InRoot("b")));
      Assert.Equal(new[] { InRoot("b/f.txt") }, await Items(client, "GetChildFiles", InRoot("b")));
      // /etc lies outside Root, and Root plus "x" shares Root's text as a prefix yet names a
      // different folder; both are refused.
      Assert.Contains("Access to the path '/etc' is denied.", await Text(client, "GetChildDirs", ("dir", "/etc")));
      Assert.Contains($"Access to the path '{site.Root}x' is denied.", await Text(client, "GetChildFiles", ("dir", site.Root + "x")));
    }

    [Fact]
    public async Task Folders_CreateTestRemove() {
      var client = await LoggedIn();
      string dir = InRoot("f");
      Assert.Equal("ok", await Text(client, "CreateFolder", ("dir", dir)));
      Assert.True(Directory.Exists(dir));
      Assert.Equal("ok", await Text(client, "TestPermission", ("dir", dir)));
      Assert.Empty(Directory.GetFileSystemEntries(dir));
      Assert.Equal("ok", await Text(client, "RemoveFolder", ("dir", dir)));
      Assert.False(Directory.Exists(dir));
      // Removing a folder that no longer exists faults with a message naming it.
      Assert.Contains(dir, await Text(client, "RemoveFolder", ("dir", dir)));
    }

    [Fact]
    public async Task Delete_BackupMovesIntoSiteBackup() {
      var client = await LoggedIn();
      File.WriteAllText(InRoot("d1.txt"), "1");
      File.WriteAllText(InRoot("d2.txt"), "2");
      Assert.Equal("ok", await Text(client, "BackupAndDelete", ("file", InRoot("d1.txt"))));
      Assert.False(File.Exists(InRoot("d1.txt")));
      // The moved file is named with fourteen digits in parentheses before the original name.
      Assert.Matches(@"^\(\d{14}\)d1\.txt$", Path.GetFileName(Directory.GetFiles(Path.Combine(site.Site, "backup"), "*d1.txt").Single()));
      Assert.Equal("ok", await Text(client, "DeleteFile", ("file", InRoot("d2.txt"))));
      Assert.False(File.Exists(InRoot("d2.txt")));
    }

    [Fact]
    public async Task ReceiveInChunks_GetFileReturnsBytes() {
      var client = await LoggedIn();
      string file = InRoot("rw.bin");
      // len limits the write: of the four bytes sent, only "abc" lands at offset 0, then "de" at
      // offset 3, giving "abcde".
      Assert.Equal("ok", await Text(client, "Receive", ("file", file), ("begin", 0), ("len", 3), ("data", Convert.ToBase64String(Encoding.ASCII.GetBytes("abcX")))));
      Assert.Equal("ok", await Text(client, "Receive", ("file", file), ("begin", 3), ("len", 2), ("data", Convert.ToBase64String(Encoding.ASCII.GetBytes("de")))));
      Assert.Equal("abcde", Encoding.ASCII.GetString(Convert.FromBase64String(await Text(client, "GetFile", ("fileName", file)))));
      File.WriteAllBytes(InRoot("big.bin"), new byte[2 * 1024 * 1024 + 1]);
      // A file just over 2 MiB comes back as an empty result rather than its bytes.
      Assert.Equal("", await Text(client, "GetFile", ("fileName", InRoot("big.bin"))));
      // Writing into a folder that does not exist faults with a message naming the path.
      Assert.Contains("missing", await Text(client, "Receive", ("file", InRoot("missing/x.bin")), ("begin", 0), ("len", 1), ("data", "AA==")));
    }

    [Fact]
    public async Task DefaultPage_RendersForm1() {
      Assert.Contains("id=\"form1\"", await new HttpClient { BaseAddress = site.Url }.GetStringAsync("/_Default.aspx"));
    }
  }
}
