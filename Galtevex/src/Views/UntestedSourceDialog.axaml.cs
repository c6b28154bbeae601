/*
 * Shows a modal warning with localized text naming the game, and returns the dialog's boolean
 * result once it closes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Galtevex.Localization;

namespace Galtevex.Views;

public partial class UntestedSourceDialog : Window
{
    public UntestedSourceDialog() => InitializeComponent();

    private static string L(string key) => Localizer.Instance[key];

    public static System.Threading.Tasks.Task<bool> Show(
        Window owner, string gameName)
    {
        var dlg = new UntestedSourceDialog();
        dlg.Headline.Text = string.Format(L("Untested_Head"), gameName);
        dlg.Message.Text  = L("Untested_Body");
        return dlg.ShowDialog<bool>(owner);
    }

    /// <summary>
    /// Closing with OK yields true only if the don't-show-again box is checked; unchecked or
    /// indeterminate yields false.
    /// </summary>
    private void OnOk(object? sender, RoutedEventArgs e) =>
        Close(DontShowAgain.IsChecked == true);
}
