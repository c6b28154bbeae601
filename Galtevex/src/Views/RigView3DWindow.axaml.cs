/*
 * Streams a live rig pose to an embedded web view about every 33 ms. A dispatcher timer reads
 * channel values from the motion core client, scales the first six into a pose and hands the
 * server one JSON frame. That frame comes from the geometry readback when it has data, and
 * otherwise is a bare pose array. If the web view fails to start, a fallback panel shows the
 * error, and a button opens the same live URL in the system browser. Closing the window stops the
 * timer and disposes the server.
 */
using System;
using System.Globalization;
using System.Text;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TaldaLor.RigConfig;
using Dashboard.Services.RigView;
using Galtevex.Interop;
using Galtevex.Models;

namespace Galtevex.Views;

public partial class RigView3DWindow : Window
{
    readonly RigViewServer _server;
    readonly MotionCoreClient _core;
    readonly RigGeometryReadback _rig;
    readonly DispatcherTimer _timer;
    readonly double[] _channels = new double[16];

    public RigView3DWindow()
    {
        InitializeComponent();
    }

    public RigView3DWindow(RigViewServer server, MotionCoreClient core, RigGeometryReadback rig)
    {
        InitializeComponent();
        _server = server;
        _core = core;
        _rig = rig;

        Web.Source = server.Url + "?live=1";
        // Posted to the UI thread because the fallback handler changes control visibility and
        // text.
        Web.InitFailed += (_, ex) => Dispatcher.UIThread.Post(() => ShowFallback(ex));

        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        _timer.Tick += (_, _) => PushFrame();
        _timer.Start();

        Closed += (_, _) =>
        {
            _timer?.Stop();
            try { _server.Dispose(); } catch { }
        };
    }

    void PushFrame()
    {
        int n = _core.GetChannelValues(_channels);
        double[] pose = MapPose(_channels, n);
        // A bare pose array is used when the readback has no data or returns null.
        string json = _rig.HasData ? _rig.FrameJson(pose) : null;
        if (json is null)
            json = PoseJson(pose);
        _server.SetFrame(json);
    }

    static double[] MapPose(double[] ch, int n)
    {
        // Channels at or beyond n read as 0, so with n = 4 the last two pose values are 0.
        double C(int i) => i >= 0 && i < n ? ch[i] : 0;
        return new[]
        {
            C(0) * 1.5, C(1) * 1.5, C(2) * 1.5,
            C(3) * 0.15, C(4) * 0.15, C(5) * 0.15,
        };
    }

    static string PoseJson(double[] p)
    {
        var sb = new StringBuilder("{\"pose\":[");
        for (int i = 0; i < p.Length; i++)
        {
            if (i > 0) sb.Append(',');
            // The invariant culture keeps the decimal point locale-independent, and 0.12345
            // becomes "0.123".
            sb.Append(p[i].ToString("0.###", CultureInfo.InvariantCulture));
        }
        return sb.Append("]}").ToString();
    }

    void ShowFallback(Exception ex)
    {
        Web.IsVisible = false;
        Fallback.IsVisible = true;
        FallbackDetail.Text = ex.Message;
    }

    void OnOpenBrowser(object sender, RoutedEventArgs e)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = _server.Url + "?live=1",
                UseShellExecute = true,
            });
        }
        catch { }
    }
}
