/*
 * Common observable base that the view models inherit from.
 */
namespace Galtevex.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;

public abstract class ViewModelBase : ObservableObject
{
}
