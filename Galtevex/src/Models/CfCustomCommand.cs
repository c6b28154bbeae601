/*
 * Name and byte-string pair whose fields the toolkit turns into Name and Bytes properties that
 * raise change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Galtevex.Models;

public partial class CfCustomCommand : ObservableObject
{
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _bytes = "";
}
