using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Microsoft.Web.WebView2.Core;
using System.Drawing;

namespace Dashboard.Services.RigView;

/// <summary>Avalonia native host wrapping a WebView2 (Windows).  Creates
/// the WebView2 as a child of the host window handle, sizes it to the
/// host bounds, and navigates to <see cref="Source"/> once initialised.</summary>
public sealed class WebView2Host : NativeControlHost
{
    private CoreWebView2Controller? _controller;
    public string? Source { get; set; }

    /// <summary>Raised if the WebView2 runtime can’t be initialised.</summary>
    public event EventHandler<Exception>? InitFailed;

    protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
    {
        var handle = base.CreateNativeControlCore(parent);
        // Initialisation is not awaited; failures surface only through InitFailed.
        _ = InitAsync(handle.Handle);
        // Resizing before the controller exists is ignored, and InitAsync applies the bounds once
        // it is ready.
        this.GetObservable(BoundsProperty).Subscribe(new AnonObserver(_ => UpdateBounds()));
        return handle;
    }

    private async Task InitAsync(IntPtr hwnd)
    {
        try
        {
            // A fixed folder in the temp directory is used as the user-data folder, so every run
            // shares the same profile.
            string userData = Path.Combine(Path.GetTempPath(), "jalnera_rigview_wv2");
            var env = await CoreWebView2Environment.CreateAsync(null, userData);
            _controller = await env.CreateCoreWebView2ControllerAsync(hwnd);
            UpdateBounds();
            // Source is read only once, at init; changing it later does not navigate.
            if (!string.IsNullOrEmpty(Source)) _controller.CoreWebView2.Navigate(Source);
        }
        catch (Exception ex) { InitFailed?.Invoke(this, ex); }
    }

    /// <summary>WebView2 bounds are in real pixels — scale the Avalonia
    /// DIP size by the host’s render scaling factor (4K/HiDPI).</summary>
    private void UpdateBounds()
    {
        if (_controller == null) return;
        double scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1.0;
        // Sizes are clamped to at least 1 px. Example: a 400×300 DIP host at scale 1.5 becomes
        // 600×450 px.
        int w = Math.Max(1, (int)(Bounds.Width * scale));
        int h = Math.Max(1, (int)(Bounds.Height * scale));
        _controller.Bounds = new Rectangle(0, 0, w, h);
    }

    protected override void DestroyNativeControlCore(IPlatformHandle control)
    {
        // The controller is closed before the base destroys the host window it is parented to.
        try { _controller?.Close(); } catch { }
        _controller = null;
        base.DestroyNativeControlCore(control);
    }

    private sealed class AnonObserver : IObserver<Rect>
    {
        private readonly Action<Rect> _onNext;

        public AnonObserver(Action<Rect> onNext) => _onNext = onNext;

        public void OnCompleted() { }

        public void OnError(Exception error) { }

        public void OnNext(Rect value) => _onNext(value);
    }
}
