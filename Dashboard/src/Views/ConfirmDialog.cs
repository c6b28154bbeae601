using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Dashboard.Views
{
    /// <summary>Small modal message box: yes/no questions and OK notices.</summary>
    public sealed class ConfirmDialog : Window
    {
        private ConfirmDialog(string title, string message, bool question)
        {
            Title = title;
            Width = 400;
            SizeToContent = SizeToContent.Height;
            CanResize = false;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = 8,
            };
            if (question)
            {
                var yes = new Button { Content = "Yes", MinWidth = 80, IsDefault = true };
                yes.Click += (_, _) => Close(true);
                var no = new Button { Content = "No", MinWidth = 80, IsCancel = true };
                no.Click += (_, _) => Close(false);
                buttons.Children.Add(yes);
                buttons.Children.Add(no);
            }
            else
            {
                var ok = new Button { Content = "OK", MinWidth = 80, IsDefault = true, IsCancel = true };
                ok.Click += (_, _) => Close(true);
                buttons.Children.Add(ok);
            }

            Content = new StackPanel
            {
                Margin = new Thickness(18),
                Spacing = 16,
                Children =
                {
                    new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                    buttons,
                },
            };
        }

        /// <summary>Asks a yes/no question; closing the window counts as no.</summary>
        public static async Task<bool> ShowAsync(Window owner, string title, string message)
            => await new ConfirmDialog(title, message, true).ShowDialog<bool>(owner);

        /// <summary>Shows a notice with a single OK button.</summary>
        public static Task ShowOkAsync(Window owner, string title, string message)
            => new ConfirmDialog(title, message, false).ShowDialog<bool>(owner);
    }
}
