/*
 * A fixed-width dialog with a status line above a progress bar, which background code updates
 * through two methods that queue every change onto the UI thread. The bar spins indeterminately
 * until the first progress report arrives.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Dashboard.Views
{
    /// <summary>A small window showing update download progress.</summary>
    public sealed class UpdateProgressWindow : Window
    {
        private readonly TextBlock _status;
        private readonly ProgressBar _bar;

        public UpdateProgressWindow()
        {
            Title = Dashboard.Localization.Localizer.Instance["Upd_Title"];
            Width = 380;
            // Width stays at 380 while the height follows the wrapped status text.
            SizeToContent = SizeToContent.Height;
            CanResize = false;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            _status = new TextBlock
            {
                Text = Dashboard.Localization.Localizer.Instance["Upd_Preparing"],
                TextWrapping = TextWrapping.Wrap,
            };
            // Maximum of 1 lets a 0..1 fraction be assigned to Value with no scaling.
            _bar = new ProgressBar { IsIndeterminate = true, Minimum = 0, Maximum = 1, Height = 8 };

            Content = new StackPanel
            {
                Margin = new Thickness(18),
                Spacing = 14,
                Children = { _status, _bar },
            };
        }

        /// <summary>Sets the status line (safe to call from any thread).</summary>
        public void SetStatus(string text)
        {
            // Post queues the change and returns at once, so the text may appear after this call
            // has finished.
            Dispatcher.UIThread.Post(() => _status.Text = text);
        }

        /// <summary>Sets a determinate 0..1 progress (safe to call from any thread).</summary>
        public void SetProgress(double fraction)
        {
            Dispatcher.UIThread.Post(() =>
            {
                // Once switched to determinate here, nothing in this class switches the bar back
                // to indeterminate.
                _bar.IsIndeterminate = false;
                _bar.Value = fraction;
                // A fraction of 0.456 becomes 45.6, which the "0" format rounds to "46" for the
                // localized message.
                _status.Text = string.Format(Dashboard.Localization.Localizer.Instance["Upd_Downloading"], (fraction * 100).ToString("0"));
            });
        }
    }
}
