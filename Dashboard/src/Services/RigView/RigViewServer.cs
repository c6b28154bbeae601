/*
 * Serves a directory of static web files, plus one in-memory JSON document at "frame.json", over
 * HTTP on a loopback port chosen when the object is built. SetFrame can be called before or after
 * Start. Each frame.json request reads the latest string, so the page gets a new frame without the
 * listener restarting. Start runs a background accept loop that handles requests one at a time
 * until Dispose cancels it and closes the listener.
 */
using System.Net;
using System.IO;
using System.Text;

namespace Dashboard.Services.RigView;

public sealed class RigViewServer : IDisposable
{
    public int Port { get; }
    public string Url => $"http://127.0.0.1:{Port}/index.html";

    private readonly HttpListener _listener = new();
    private readonly string _root;
    /// <summary>
    /// Volatile so a frame set on another thread is seen by the loop thread on the next request;
    /// "{}" keeps frame.json valid JSON before any SetFrame.
    /// </summary>
    private volatile string _frameJson = "{}";
    private CancellationTokenSource? _cts;

    public RigViewServer(string webRoot)
    {
        _root = Path.GetFullPath(webRoot);
        // The port is fixed here, so the listener prefix and Url always name the same port.
        Port = FreePort();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
    }

    /// <summary>
    /// Null or empty input is stored as "{}" rather than served as an empty body.
    /// </summary>
    public void SetFrame(string json) => _frameJson = string.IsNullOrEmpty(json) ? "{}" : json;

    public void Start()
    {
        _listener.Start();
        _cts = new CancellationTokenSource();
        // Fire-and-forget; the loop swallows its own errors, so nothing is observed on this task.
        _ = Task.Run(() => LoopAsync(_cts.Token));
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            // No token is passed, so cancelling alone cannot end a pending wait; closing the
            // listener in Dispose makes this throw, which ends the loop.
            try { ctx = await _listener.GetContextAsync(); }
            catch { break; }
            // Requests run one after another on the loop, so a slow file read delays the next
            // request.
            try { Handle(ctx); } catch { /* never kill the host on a bad request */ }
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        bool isHead = ctx.Request.HttpMethod == "HEAD";
        // For example "/models/rig.glb" becomes "models/rig.glb", and "/" becomes "", which maps
        // to index.html.
        string rel = ctx.Request.Url!.AbsolutePath.TrimStart('/');
        if (rel.Length == 0) rel = "index.html";

        if (rel == "frame.json")
        {
            byte[] body = Encoding.UTF8.GetBytes(_frameJson);
            if (isHead) WriteHead(ctx, "application/json", body.Length);
            else Write(ctx, body, "application/json");
            return;
        }

        string full = Path.GetFullPath(Path.Combine(_root, rel.Replace('/', Path.DirectorySeparatorChar)));
        // The combined path is normalised first, so a request such as "../x" that resolves outside
        // _root fails the prefix check and gets 404, like a missing file.
        if (!full.StartsWith(_root, StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
        {
            ctx.Response.StatusCode = 404; ctx.Response.Close(); return;
        }
        // HEAD takes the length from FileInfo without reading the file.
        if (isHead) WriteHead(ctx, ContentType(full), new FileInfo(full).Length);
        else Write(ctx, File.ReadAllBytes(full), ContentType(full));
    }

    private static void Write(HttpListenerContext ctx, byte[] body, string type)
    {
        ctx.Response.ContentType = type;
        // no-store makes the browser fetch frame.json and assets again each time instead of using
        // a cached copy.
        ctx.Response.Headers["Cache-Control"] = "no-store";
        ctx.Response.ContentLength64 = body.Length;
        ctx.Response.OutputStream.Write(body, 0, body.Length);
        ctx.Response.Close();
    }

    /// <summary>HEAD: metadata only, no body.</summary>
    private static void WriteHead(HttpListenerContext ctx, string type, long length)
    {
        ctx.Response.ContentType = type;
        ctx.Response.Headers["Cache-Control"] = "no-store";
        ctx.Response.ContentLength64 = length;
        ctx.Response.Close();
    }

    /// <summary>
    /// Unlisted extensions fall through to application/octet-stream.
    /// </summary>
    private static string ContentType(string f) => Path.GetExtension(f).ToLowerInvariant() switch
    {
        ".html" => "text/html",
        ".js" => "text/javascript",
        ".json" => "application/json",
        ".gltf" => "model/gltf+json",
        ".glb" => "model/gltf-binary",
        ".bin" => "application/octet-stream",
        ".stl" => "model/stl",
        ".obj" => "text/plain",
        ".png" => "image/png",
        ".css" => "text/css",
        _ => "application/octet-stream"
    };

    private static int FreePort()
    {
        // Port 0 lets the OS pick a free port; the socket is stopped again so HttpListener can
        // bind that port.
        var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    public void Dispose() { try { _cts?.Cancel(); } catch { } try { _listener.Close(); } catch { } }
}
