/*
 * Extension method that maps API routes from a configuration section through ApiMapper and can
 * expose the result of that mapping at a GET path.
 */
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using FileServer.Features;

namespace FileServer.Common
{
  public static class TypeExtension
  {
    public static void MapInterfaces(this WebApplication app, IConfigurationSection conf, string? path = null)
    {
      var api = new ApiMapper(app, conf);
      var json = api.MapInterfaces();
      if (path != null)
        app.MapGet(path, () => json);
    }
  }
}
