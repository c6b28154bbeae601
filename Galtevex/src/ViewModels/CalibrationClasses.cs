/*
 * Models calibration checklist steps whose observable State drives two derived flags that a bound
 * view can show.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Galtevex.ViewModels;

/// <summary>Where one step in the checklist stands.</summary>
public enum StepState { Pending, Current, Done }

/// <summary>One step in the calibration checklist.</summary>
public partial class CalibStep : ObservableObject
{
    public CalibStep(string title, string text)
    {
        Title = title;
        Text = text;
    }

    public string Title { get; }
    public string Text { get; }

    [ObservableProperty] private StepState _state;

    public bool IsDone    => State == StepState.Done;
    public bool IsCurrent => State == StepState.Current;

    /// <summary>
    /// The generated State setter calls this when the value changes; IsDone and IsCurrent are
    /// computed, so without these notifications bindings would keep stale values.
    /// </summary>
    partial void OnStateChanged(StepState value)
    {
        OnPropertyChanged(nameof(IsDone));
        OnPropertyChanged(nameof(IsCurrent));
    }
}
