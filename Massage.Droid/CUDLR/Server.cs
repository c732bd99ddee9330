/*
 * Accepts HTTP requests through a chain of asynchronous listener calls and passes them through a
 * locked queue to OnUpdate, which empties it and answers each one. OnEnable must run before
 * OnDisable, since it creates the listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Android.Content.Res;
using Massage;
using Massage.BLE;
using Xamarin.Forms;

namespace CUDLR
{
  /// <summary>
  /// The remote log console on http://127.0.0.1:8080/: requests are taken on the listener's
  /// threads and answered in OnUpdate, which Schedule calls. "/log" is the app's output.log; any
  /// other path is read from the assets.
  /// </summary>
  public class Server : RemoteConsole
  {
    const string Url = "http://127.0.0.1:8080/";

    AssetManager assets;
    HttpListener listener;
    Queue<RequestContext> requests = new Queue<RequestContext>();

    public Server(AssetManager assets)
    {
      this.assets = assets;
    }

    public override void OnEnable()
    {
      listener = new HttpListener();
      listener.Prefixes.Add(Url);
      listener.Start();
      listener.BeginGetContext(onRequest, listener);
    }

    public override void OnDisable()
    {
      listener.Stop();
    }

    void onRequest(IAsyncResult result)
    {
      var l = (HttpListener)result.AsyncState;
      // Once the listener has been stopped, the chain ends here instead of waiting for another
      // request.
      if (!l.IsListening) return;
      var context = new RequestContext(l.EndGetContext(result));
      lock (requests) requests.Enqueue(context);
      // Waiting again only after the request is queued keeps a single accept pending at a time.
      l.BeginGetContext(onRequest, l);
    }

    public override bool OnUpdate(object data)
    {
      while (true) {
        RequestContext context;
        // The lock is held only for the dequeue, so listener threads are not blocked while a
        // response is written.
        lock (requests) {
          if (requests.Count == 0) break;
          context = requests.Dequeue();
        }
        try {
          handle(context);
        } catch (Exception) {
          // Any failure in handle, such as a missing asset, is answered as 404, and the response
          // is still closed below.
          context.Response.StatusCode = (int)HttpStatusCode.NotFound;
        }
        context.Response.Close();
      }
      return true;
    }

    void handle(RequestContext context)
    {
      if (context.path == "/log") {
        context.Response.WriteString(DependencyService.Get<ISaveAndLoad>().LoadText("output.log"));
        return;
      }
      // Asset names have no leading slash, so "/index.html" opens "index.html".
      using (var asset = assets.Open(context.path.TrimStart('/')))
      using (var bytes = new MemoryStream()) {
        asset.CopyTo(bytes);
        context.Response.ContentType = context.path.EndsWith(".html") ? "text/html; charset=utf-8" : "application/octet-stream";
        context.Response.WriteBytes(bytes.ToArray());
      }
    }
  }
}
