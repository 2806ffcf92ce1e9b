/*
 * Terminal error handler for UseExceptionHandler: each unhandled exception becomes a 500
 * plain-text reply whose body is the exception message. It is logged with the request path under
 * the inner exception's source when there is one.
 */
using FileServer.Common;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics;

namespace FileServer.Features {
  public class ExceptionHandler {
    public static Action<IApplicationBuilder> Handle =>
      app => app.Run(async (ctx) => {
        // https://learn.microsoft.com/en-us/aspnet/core/fundamentals/servers/kestrel/response
        ctx.Response.StatusCode = 500;
        ctx.Response.ContentType = "text/plain";
        var ex = ctx.Features.Get<IExceptionHandlerPathFeature>()?.Error ?? ctx.Features.Get<IExceptionHandlerFeature>()?.Error;
        var msg = $"{ex?.Message}";
        Logger.Error(ex?.InnerException?.Source ?? ex?.Source ?? "?", ctx.Request.Path.Value + " " + msg);
        await ctx.Response.WriteAsync(msg).ConfigureAwait(false);
      });
  }
}
