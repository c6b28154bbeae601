using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Galtevex.ViewModels;

/// <summary>One mount axis in a list, with a command that captures it.</summary>
public partial class MountAxisItem : ObservableObject
{
    public MountAxisItem(string name, Action<int> capture, int index)
    {
        Name = name;
        // The index is captured once here, so the command always reports this item's
        // construction-time position even if the list is later reordered.
        CaptureCommand = new RelayCommand(() => capture(index));
    }

    public string Name { get; }
    public IRelayCommand CaptureCommand { get; }

    [ObservableProperty] private bool _captured;
    /// <summary>
    /// Starts as not captured; the capture callback is expected to set Captured and Status.
    /// </summary>
    [ObservableProperty] private string _status = "not captured yet";
}
