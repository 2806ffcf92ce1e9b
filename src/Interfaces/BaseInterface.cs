/*
 * Base for the reflection-mapped endpoint classes: keeps the configuration each one receives and
 * offers helpers to read a request body as text and to convert objects through a JSON round trip.
 */
using System.Text.Json;

namespace FileServer.Interfaces {
  public class BaseInterface {
    protected IConfiguration conf;
    public List<Delegate> handlers = new();

    public BaseInterface(IConfiguration conf) => this.conf = conf;
    protected async Task<string> GetRequestBody(HttpRequest req) {
      return await new StreamReader(req.Body).ReadToEndAsync();
    }
    protected T? Cast<T>(object obj) {
      return JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(obj));
    }
  }
}
