using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Galtevex.ViewModels;
namespace Galtevex.Views;

public partial class ProfileTuningView : UserControl
{
    public ProfileTuningView()
    {
        InitializeComponent();

        // Without this the view could not take focus, and Enter would not commit the value.
        Focusable = true;

        // Bubble-Handler (auch fuer bereits behandelte Events): faengt Enter in NumericUpDown-Feldern ab.
        AddHandler(InputElement.KeyDownEvent, OnEnterCommit, RoutingStrategies.Bubble, handledEventsToo: true);
    }

    private void OnAnalyzeClick(object? sender, RoutedEventArgs e)
    {
        // Ueber den aktuellen DataContext der View.
        if (DataContext is ProfileEditorViewModel vm)
        {
            AnalysisWindowHost.ShowLive(this, vm.CreateLiveAnalysis);
        }
    }

    // Enter in einem NumericUpDown: Fokus auf die View ziehen, damit der Wert uebernommen wird.
    private void OnEnterCommit(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Source may be an inner part of the control, such as its TextBox, so the search walks up
        // the visual tree; includeSelf also matches when the NumericUpDown itself raised the
        // event.
        if ((e.Source as Visual)?.FindAncestorOfType<NumericUpDown>(includeSelf: true) == null)
            return;
        // Taking focus away from the field makes it commit the typed text.
        this.Focus();
        e.Handled = true;
    }
}
