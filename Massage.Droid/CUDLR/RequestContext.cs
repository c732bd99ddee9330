/*
 * Wraps one HttpListener request for routing: the constructor takes the request path, mapping the
 * root "/" to "/index.html", and starts with no regex match, pass false and route index 0, while
 * Request and Response expose the underlying context.
 */
using CUDLR;
using System.Net;
using System.Text.RegularExpressions;

namespace CUDLR
{
  /// <summary>
  /// 请求环境
  /// </summary>
  public class RequestContext
  {
    public HttpListenerContext context;
    public Match match;
    public bool pass;
    public string path;
    public int currentRoute;

    public RequestContext(HttpListenerContext ctx)
    {
      context = ctx;
      match = null;
      pass = false;
      path = context.Request.Url.AbsolutePath;
      if (path == "/") {
        path = "/index.html";
      }
      currentRoute = 0;
    }

    /// <summary>
    /// 请求
    /// </summary>
    public HttpListenerRequest Request {
      get { return context.Request; }
    }

    /// <summary>
    /// 响应
    /// </summary>
    public HttpListenerResponse Response {
      get { return context.Response; }
    }
  }
}
