/*
 * Maps public methods of endpoint classes onto ASP.NET Core minimal API routes by reflection.
 * MapInterfaces first creates one instance of each type in the executing assembly that directly
 * derives from BaseInterface, passing the configuration section to its constructor. It then walks
 * each instance's methods marked with API, binds each one to its instance as a Func delegate and
 * registers it with MapGet or MapPost. It returns a JSON array of "METHOD:path" strings, with any
 * ApiTest parameters appended, one for each mapped route.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using FileServer.Common;
using FileServer.Interfaces;
using Microsoft.Extensions.Configuration;
using System.Linq.Expressions;

namespace FileServer.Features {
  // 自动映射接口类
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
  public class API : Attribute {
    // 访问路径;访问方法
    public enum HttpMethod { NONE, GET, POST };
    public string? Path { get; init; } // 路径建议写成 "/XXX"
    public HttpMethod Method { get; init; }
    public API(HttpMethod method = HttpMethod.NONE) {
      Path = null;
      Method = method;
    }
    public API(string path, HttpMethod method = HttpMethod.NONE) {
      Path = path;
      Method = method;
    }
  }
  // 自动映射接口类（用来接收接口的测试参数）
  [AttributeUsage(AttributeTargets.Method)]
  public class ApiTest : Attribute {
    public string? Parameters { get; init; }
    public ApiTest(string pars) => Parameters = pars;
  }

  public class ApiMapper {
    private readonly WebApplication app;
    private readonly IConfigurationSection conf;
    private readonly List<BaseInterface> instances = new();
    private List<string> apis = new();

    public ApiMapper(WebApplication app, IConfigurationSection conf) {
      this.app = app;
      this.conf = conf;
    }

    // 回传全部映射接口列表
    public string MapInterfaces() {
      CreateInterfaceInstances();
      MapInterfaceInstanceMethods();

      return JsonSerializer.Serialize(apis);
    }
    private void CreateInterfaceInstances() {
      // Only direct subclasses match, so a class deriving from another BaseInterface subclass is
      // skipped.
      bool predicate(Type t) => t.BaseType == typeof(BaseInterface);
      var types = Assembly.GetExecutingAssembly().GetTypes().ToList().FindAll(predicate);
      types.ForEach(t => {
        try {
          // Requires a public constructor that takes the configuration section; a type that fails
          // to construct is logged and left out.
          var inst = (BaseInterface)Activator.CreateInstance(t, conf)!;
          typeof(BaseInterface).GetProperty("conf")?.SetValue(inst, conf);
          instances.Add(inst);
        } catch (Exception ex) {
          Logger.Error(this, ex.Message + $", type={t.Name}.");
        }
      });
    }
    // 针对每个实例
    private void MapInterfaceInstanceMethods() {
      instances.ForEach(i => {
        try {
          MapInterfaceInstanceMethods(i);
        } catch (Exception ex) {
          Logger.Error(this, ex);  
        }
      });
    }
    // 映射实例的所有 Web 可调用API
    private void MapInterfaceInstanceMethods(BaseInterface inst) {
      var ms = inst.GetType().GetMethods().ToList();
      var cls = inst.GetType().GetCustomAttribute<API>();
      ms.FindAll(m=>m.GetCustomAttributes().Any(a=>a is API)).ForEach(m => {
        var api = m.GetCustomAttributes().ToList().Find(a => a is API) as API;
        var test = m.GetCustomAttributes().ToList().Find(a => a is ApiTest) as ApiTest;
        if (api != null) {
          // The class path is prefixed and the method name is the default segment:
          // DirectoryInterface.List becomes "/Directory/List", while DownloadInterface.Download
          // has no class attribute and gets only its own "/Download".
          string path = cls?.Path + (api.Path ?? "/" + m.Name);
          // The method-level verb wins over the class-level verb, which wins over GET; so Upload
          // is POST while List inherits GET from its class.
          var method = api.Method != API.HttpMethod.NONE ? api.Method : cls != null && cls.Method != API.HttpMethod.NONE ? cls.Method : API.HttpMethod.GET;
          apis.Add($"{method}:{path}" + (test != null ? $":{test.Parameters}" : ""));
          MapOneDelegate(
            app: app,
            method: method,
            path: path,
            handler: m.CreateDelegate(GetDelegateType(m), inst));
        }
      });
    }
    // 映射一个Api接口
    private void MapOneDelegate(WebApplication app, API.HttpMethod method, string path, Delegate handler) {
      if (method == API.HttpMethod.POST) {
        app.MapPost(path, handler);
      } else {
        app.MapGet(path, handler);
      }
    }
    private Type GetDelegateType(MethodInfo method) {
      List<Type> types = new(method.GetParameters().Select(p => p.ParameterType));
      types.Add(method.ReturnType);
      // GetFuncType needs a non-void return type, so a void method throws here; the caller logs
      // the exception and the remaining methods of that instance stay unmapped.
      return Expression.GetFuncType(types.ToArray());
    }
  }
}
