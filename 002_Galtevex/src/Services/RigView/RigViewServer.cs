using System.Net;
using System.Text;

namespace Galtevex.Services.RigView;

/// <summary>
/// Local web server of the 3D rig view on 127.0.0.1 (free port): the page and its assets
/// from the web root, and the current pose as /frame.json.
/// </summary>
public sealed class RigViewServer : IDisposable
{
    public int Port { get; }
    public string Url => $"http://127.0.0.1:{Port}/index.html";

    private readonly HttpListener _listener = new();
    private readonly string _root;
    private volatile string _frameJson = "{}";
    private CancellationTokenSource? _cts;

    public RigViewServer(string webRoot)
    {
        _root = Path.GetFullPath(webRoot);
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
    }

    public void SetFrame(string json) => _frameJson = string.IsNullOrEmpty(json) ? "{}" : json;

    public void Start()
    {
        _listener.Start();
        _cts = new CancellationTokenSource();
        _ = Task.Run(() => LoopAsync(_cts.Token));
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { break; }
            try { Handle(ctx); } catch { }
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        string rel = ctx.Request.Url!.AbsolutePath.TrimStart('/');
        if (rel.Length == 0) rel = "index.html";
        byte[] body;
        string type;
        if (rel == "frame.json")
        {
            body = Encoding.UTF8.GetBytes(_frameJson);
            type = "application/json";
        }
        else
        {
            string full = Path.GetFullPath(Path.Combine(_root, rel.Replace('/', Path.DirectorySeparatorChar)));
            // Only files under the web root are served.
            if (!full.StartsWith(_root, StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
            {
                ctx.Response.StatusCode = 404;
                ctx.Response.Close();
                return;
            }
            body = File.ReadAllBytes(full);
            type = Path.GetExtension(full).ToLowerInvariant() switch
            {
                ".html" => "text/html",
                ".js" => "text/javascript",
                ".json" => "application/json",
                ".css" => "text/css",
                ".png" => "image/png",
                ".gltf" => "model/gltf+json",
                ".glb" => "model/gltf-binary",
                _ => "application/octet-stream",
            };
        }
        ctx.Response.ContentType = type;
        ctx.Response.Headers["Cache-Control"] = "no-store";
        ctx.Response.ContentLength64 = body.Length;
        if (ctx.Request.HttpMethod != "HEAD") ctx.Response.OutputStream.Write(body, 0, body.Length);
        ctx.Response.Close();
    }

    public void Dispose()
    {
        try { _cts?.Cancel(); } catch { }
        try { _listener.Close(); } catch { }
    }
}
