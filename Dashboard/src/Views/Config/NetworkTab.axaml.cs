/*
 * Code-behind for a board-selection tab that tells the shared ControllerBoards instance when it is
 * shown or hidden, and that switches to the selected board, asking first if the link is connected.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Dashboard.Localization;
using Dashboard.Services;
using Dashboard.ViewModels.Config;

namespace Dashboard.Views.Config;

public partial class NetworkTab : UserControl
{
    public NetworkTab()
    {
        InitializeComponent();
        // Attach and detach events pair each ViewAttached with a ViewDetached.
        AttachedToVisualTree += (_, _) => ControllerBoards.Instance.ViewAttached();
        DetachedFromVisualTree += (_, _) => ControllerBoards.Instance.ViewDetached();
    }

    private async void OnUseBoard(object sender, RoutedEventArgs e)
    {
        // Nothing happens without a selected row, or when that row is already the selected board.
        if (DataContext is not NetworkTabViewModel vm || vm.SelectedRow is not { } row || row.IsSelected)
            return;
        // Confirmation is skipped when disconnected or when no Window hosts the control.
        if (vm.Link?.State.Connection == TaldaLor.RigLink.ConnectionState.Connected &&
            TopLevel.GetTopLevel(this) is Window window)
        {
            var tr = Localizer.Instance;
            if (!await ConfirmDialog.ShowAsync(window, tr["Boards_SwitchTitle"],
                    string.Format(tr["Boards_SwitchText"], row.DisplayName)))
                return;
        }
        // Reached directly or after the user confirms the switch.
        ControllerBoards.Instance.Select(row);
    }
}
