// Stand-in for the maker's update server, which can't be had here: serves the files of one
// folder over HTTP on 127.0.0.1 only. The tests compile this file in and serve the feed and the
// package they build; a manual run serves feed/ beside this file (see README.md, "Stand-ins").
using System.Net;
using System.Net.Sockets;

namespace UpdateFeedStandIn;

public sealed class FeedServer : IDisposable
{
  private readonly HttpListener _Listener = new();
  private readonly string _Folder;

  /// <summary>
  /// Serves <paramref name="folder"/> at BaseUri; port 0 takes a free port.
  /// </summary>
  public FeedServer(string folder, int port = 0)
  {
    _Folder = Path.GetFullPath(folder);
    if (port == 0)
    {
      var probe = new TcpListener(IPAddress.Loopback, 0);
      probe.Start();
      port = ((IPEndPoint)probe.LocalEndpoint).Port;
      probe.Stop();
    }
    BaseUri = new Uri($"http://127.0.0.1:{port}/");
    _Listener.Prefixes.Add(BaseUri.AbsoluteUri);
    _Listener.Start();
    _ = ServeAsync();
  }

  public Uri BaseUri { get; }

  /// <summary>
  /// The paths asked for so far, in order.
  /// </summary>
  public List<string> Requests { get; } = [];

  private async Task ServeAsync()
  {
    while (_Listener.IsListening)
    {
      HttpListenerContext context;
      try { context = await _Listener.GetContextAsync(); }
      catch (Exception) { return; }

      var path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/');
      lock (Requests) Requests.Add(path);
      var file = Path.GetFullPath(Path.Combine(_Folder, path));
      using var response = context.Response;
      if (!file.StartsWith(_Folder + Path.DirectorySeparatorChar) || !File.Exists(file))
      {
        response.StatusCode = 404;
        continue;
      }
      response.ContentType = file.EndsWith(".json") ? "application/json" : "application/octet-stream";
      var bytes = await File.ReadAllBytesAsync(file);
      response.ContentLength64 = bytes.Length;
      await response.OutputStream.WriteAsync(bytes);
    }
  }

  public void Dispose() => _Listener.Close();
}
