/*
 * Middleware that serves an HTML file from WebDir with its script and link URLs rewritten to carry
 * a version number taken from each referenced file's last write time, so browsers fetch changed
 * files instead of cached ones. Invoke renders first and then passes control on. Render finds the
 * tags, Replace rewrites them one by one from the end, and WriteAsync sends the result. A request
 * path with no matching file raises a 404 HttpRequestException.
 */
using FileServer.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using System.Net.Http;
using System.Net;

namespace FileServer.Features {
  // 用于处理HTML静态访问中的js和css版本问题(链接禁止缓存)，接口 /ApiList 等
  public class DhtmlHandler {
    private readonly RequestDelegate next;
    public string WebDir { get; init; }
    public DhtmlHandler(RequestDelegate next, string webDir) {
      this.next = next;
      WebDir = webDir;
    }
    public async Task Invoke(HttpContext ctx) {
      var resp = ctx.Response;
      // 重新整理调整HTML文件，主要更新 script 和 link 链接
      await Render(resp);
      // 继续执行后续管道
      await next(ctx);
    }
    // 显示HTML之前，处理HTML文件的 script 和 link 链接，禁止缓存
    private async Task Render(HttpResponse resp) {
      string path = WebDir + resp.HttpContext.Request.Path.Value;
      if (File.Exists(path)) {
        string html = File.ReadAllText(path);
        var ms = new Regex("<(?:script|link)[^>]+?/?>", RegexOptions.Multiline | RegexOptions.IgnoreCase).Matches(html);
        List<(int, int)> matches = new();
        foreach (Match match in ms) {
          matches.Add((match.Index, match.Length));
        }
        html = Replace(html, matches);
        await WriteAsync(resp, html);
      } else {
        throw new HttpRequestException("File Not Found!", null, HttpStatusCode.NotFound);
      }
    }
    // 依次对match对应的html代码段进行替换
    private string Replace(string html, List<(int, int)> matches) {
      matches.Reverse(); // 从后面开始进行替换，这样能保证前面的Index不变
      // Takes the first src or href attribute that follows a space, whether its value is
      // double-quoted, single-quoted or bare.
      var reg = new Regex(@" (?:src|href)=(""[^""]+""|'[^']+'|[^""' ]+)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
      matches.ForEach(match => {
        html = Replace(html, match.Item1, match.Item2, reg);
      });
      return html;
    }
    // 对匹配的代码段中的js和css文件进行版本替换(新的版本号)
    private string Replace(string html, int index, int length, Regex reg) {
      var sub = html.Substring(index, length);
      var m = reg.Match(sub);
      if (m.Success && m.Groups.Count > 1) {
        string link = m.Groups[1].Value;
        link = (link[0] == '"' || link[0] == '\'') ? link.Substring(1, link.Length - 2) : link; // 去掉引号
        // Links are resolved from WebDir, not from the page's folder, and a link to a missing file
        // is left untouched.
        string path = WebDir + "/" + link;
        if (File.Exists(path)) {
          // 文件修改时间差（s）
          var fi = new FileInfo(path);
          // Whole seconds between the file's write time and a fixed base time: a file written 100
          // seconds after it turns "css/a.css" into "css/a.css?v100", or "a.js?x=1" into
          // "a.js?x=1&v100".
          var v = Convert.ToInt32((fi.LastWriteTime - new DateTime(2022, 5, 1)).TotalSeconds);
          sub = sub.Replace(m.Value, m.Value.Replace(link, $"{link}{(link.Contains('?') ? '&' : '?')}v{v}"));
          html = html.Substring(0, index) + sub + html.Substring(index + length);
        }
      }
      return html;
    }
    // 显示HTML文件内容，忽略输出异常
    private async Task WriteAsync(HttpResponse resp, string html) {
      try {
        resp.ContentType = @"text/html"; // 这个只是针对IIS 双BOM的问题
        // The length is counted in UTF-8 bytes to match the encoding WriteAsync uses by default.
        resp.ContentLength = Encoding.UTF8.GetByteCount(html);

        await resp.WriteAsync(html);
      } catch (Exception ex) {
        Logger.Error("DhtmlHandler", ex);
      }
    }
  }
}
