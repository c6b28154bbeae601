/*
 * Row model for one channel. It holds the channel's routes and shows its live value. Adding or
 * removing a DOF is handed to the profile editor, which does the actual edit.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galtevex.Models;

namespace Galtevex.ViewModels;

/// <summary>채널 한 개와 그 채널의 DOF 경로들을 담는 행</summary>
public partial class ChannelRow : ObservableObject
{
    public CfChannel Channel { get; }
    public ObservableCollection<CfRoute> Routes { get; } = new();
    private readonly ProfileEditorViewModel _vm;

    /// <summary>채널의 현재값</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LiveText))]
    private double _liveValue;

    /// <summary>현재값의 표시 문자열 — 형식은 TuningSlotVm.FormatLive 한 곳에만</summary>
    public string LiveText => TuningSlotVm.FormatLive(LiveValue, Channel.Slot);

    public ChannelRow(CfChannel channel, ProfileEditorViewModel vm)
    {
        Channel = channel;
        _vm = vm;
        // Any change to Routes re-raises CanRemoveDof, so the remove command's enabled state
        // follows the route count.
        Routes.CollectionChanged += (_, _) => OnPropertyChanged(nameof(CanRemoveDof));
    }

    /// <summary>DOF가 1개뿐이면 "제거"는 막는다</summary>
    public bool CanRemoveDof => Routes.Count > 1;

    [RelayCommand]
    private void AddDof() => _vm.AddDofToChannel(this);

    [RelayCommand]
    private void RemoveDof(CfRoute? r)
    {
        // A null route, or a request when only one route is left, does nothing.
        if (r is not null && CanRemoveDof)
        {
            _vm.RemoveDof(this, r);
        }
    }
}
