using CommunityToolkit.Mvvm.ComponentModel;

namespace Dashboard.ViewModels;

/// <summary>
/// Base of all ViewModels.
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
}
