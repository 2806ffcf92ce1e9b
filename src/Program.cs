/*
 * Entry point that works out the base directory for the way the process was started, loads
 * appsettings.json from there and adds webDir and userDir to the UserSettings section. It then
 * builds the request pipeline: exception handler, "/Version", the reflection-mapped interfaces,
 * the HTML rewriting branch and static files.
 */
using FileServer.Common;
using FileServer.Features;
using FileServer.Interfaces;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;
using System.Text;

class Program {
  static void Main(string[] args) {
    Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); // GB2312

    var builder = WebApplication.CreateBuilder(args);
    var app = builder.Build();

    // 解决IIS、Windows服务手工启动、命令行启动之间的启动文件路径差异
    string? procPath = Path.GetDirectoryName(Environment.ProcessPath);
    // A process directory containing "inetsrv" counts as server-hosted; then, as in Development,
    // ContentRootPath is used, otherwise the executable's folder is used.
    bool isRunAsIIS = procPath?.Contains("inetsrv") ?? false; // 以 IIS 启动
    string baseDir = app.Environment.EnvironmentName == "Development" || isRunAsIIS ?
      app.Environment.ContentRootPath : // 以 IIS 启动, 或 Studio/VSCode 中启动
      Path.GetDirectoryName(Environment.ProcessPath)!; // 以命令行启动
    Logger.Rebase(baseDir);

    string webDir = Path.Combine(baseDir, "wwwroot"); // 静态文件(html, js)所在路径，与baseDir不同
    var conf = new ConfigurationBuilder()
      .SetBasePath(baseDir) // !!读取文件 appsettings.json 之前，先设置源文件路径
      .AddJsonFile("appsettings.json")
      .Build();
    var userSettings = conf.GetSection("UserSettings");
    // These values are set in memory before the section is passed to MapInterfaces, so the
    // interfaces can read userDir from it.
    userSettings["webDir"] = webDir;
    userSettings["userDir"] = Path.Combine(baseDir, "uroot"); // IIS 情况下的定位

    // 异常处理
    app.UseExceptionHandler(ExceptionHandler.Handle);

    // 显示启动参数
    Logger.Info(app, $" ==== {conf["name"]} starting at [{conf["urls"]}] ==== ");
    Logger.Info(app, $"baseDir: {baseDir}");
    Logger.Info(app, $"webDir: {webDir}");

    // 响应 '/Version'
    app.MapGet("/Version", () => conf["name"]);
    // 将UserSettings.Interfaces.*映射为 Web API
    app.MapInterfaces(userSettings, "/ApiList"); 

    // 响应 .html 页面：其中 script 和 link 链接加上版本号(禁止缓存)
    app.MapWhen(ctx => ctx.Request.Path.Value?.EndsWith(".html") ?? false, b => b.UseMiddleware<DhtmlHandler>(webDir));
    // 响应静态文件(html, js)
    app.UseStaticFiles(new StaticFileOptions {
      FileProvider = new PhysicalFileProvider(webDir)
    });

    app.Run();
  }
}
