using System.Text.Json;

namespace FileServer.Interfaces {
  public class BaseInterface {
    protected IConfiguration conf;
    public List<Delegate> handlers = new();

    public BaseInterface(IConfiguration conf) => this.conf = conf;
    protected async Task<string> GetRequestBody(HttpRequest req) {
      string json = await new StreamReader(req.Body).ReadToEndAsync();
      return json;
    }
    protected T? Cast<T>(object obj) {
      var t = JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(obj));
      if (t == null) { return default; }
      return t;
    }
  }
}
