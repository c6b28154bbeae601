using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Microsoft.Web.WebView2.Core;

namespace Galtevex.Services.RigView;

/// <summary>
/// Hosts a WebView2 in the window (Windows) and navigates it to <see cref="Source"/>. Where
/// the WebView2 runtime cannot start, <see cref="InitFailed"/> is raised instead.
/// </summary>
public sealed class WebView2Host : NativeControlHost
{
    private CoreWebView2Controller? _controller;

    public string? Source { get; set; }

    public event EventHandler<Exception>? InitFailed;

    protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
    {
        var handle = base.CreateNativeControlCore(parent);
        _ = InitAsync(handle.Handle);
        PropertyChanged += (_, e) => { if (e.Property == BoundsProperty) UpdateBounds(); };
        return handle;
    }

    private async Task InitAsync(IntPtr hwnd)
    {
        try
        {
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException("WebView2 needs Windows.");
            var env = await CoreWebView2Environment.CreateAsync(null,
                Path.Combine(Path.GetTempPath(), "galtevex_rigview_wv2"));
            _controller = await env.CreateCoreWebView2ControllerAsync(hwnd);
            UpdateBounds();
            if (!string.IsNullOrEmpty(Source)) _controller.CoreWebView2.Navigate(Source);
        }
        catch (Exception ex) { InitFailed?.Invoke(this, ex); }
    }

    /// <summary>WebView2 bounds are in device pixels.</summary>
    private void UpdateBounds()
    {
        if (_controller == null) return;
        double scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1.0;
        _controller.Bounds = new System.Drawing.Rectangle(0, 0,
            Math.Max(1, (int)(Bounds.Width * scale)), Math.Max(1, (int)(Bounds.Height * scale)));
    }

    protected override void DestroyNativeControlCore(IPlatformHandle control)
    {
        try { _controller?.Close(); } catch { }
        _controller = null;
        base.DestroyNativeControlCore(control);
    }
}
