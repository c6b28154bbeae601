/*
 * Hosts an embedded web view on the server's URL, swapping to a fallback panel showing the error
 * if the view fails to start; closing the window disposes the server.
 */
#pragma warning disable CS0105
using System;
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Threading;
using Dashboard.Services.RigView;

namespace Dashboard.Views
{
    /// <summary>
    /// Forwards only OnNext to the delegate; completion and errors are ignored.
    /// </summary>
    internal sealed class AnonymousObserver : IObserver<Avalonia.Size>
    {
        private readonly Action<Avalonia.Size> _onNext;
        public AnonymousObserver(Action<Avalonia.Size> onNext) { _onNext = onNext; }
        public void OnNext(Avalonia.Size value) { _onNext(value); }
        public void OnCompleted() { }
        public void OnError(Exception error) { }
    }

    public partial class RigView3DWindow : Window
    {
        private readonly RigViewServer _server;

        public RigView3DWindow()
        {
            InitializeComponent();
            _server = null!;
        }

        public RigView3DWindow(RigViewServer server)
        {
            InitializeComponent();
            _server = server;
            Web.Source = server.Url;

            // Posted to the UI thread because the fallback changes control visibility and text.
            Web.InitFailed += (_, ex) => Dispatcher.UIThread.Post(() => ShowFallback(ex));

            // Dispose errors are swallowed so closing never throws from this handler.
            Closed += (_, _) => { try { _server.Dispose(); } catch { } };
        }

        private void ShowFallback(Exception ex)
        {
            Web.IsVisible = false;
            Fallback.IsVisible = true;
            FallbackDetail.Text = ex.Message;
        }

        private void OnOpenBrowser(object? s, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Shell execution opens the URL with the system's default handler; failures are
            // ignored and the window stays as it is.
            try { Process.Start(new ProcessStartInfo { FileName = _server.Url, UseShellExecute = true }); }
            catch { }
        }
    }
}
