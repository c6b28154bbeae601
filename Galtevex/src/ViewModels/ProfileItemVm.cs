/*
 * One entry of the profile list, either a header row with only text or a profile row. When there
 * is no profile, Name falls back to the header text and IsReadOnly and IsPreset fall back to
 * false.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Galtevex.Models;

namespace Galtevex.ViewModels;

/// <summary>좌측 프로필 목록 한 줄 — 프로필 항목 또는 구분 헤더</summary>
public sealed partial class ProfileItemVm : ObservableObject
{
    /// <summary>
    /// This is the only member that raises change notification; the other members are set once at
    /// creation through init.
    /// </summary>
    [ObservableProperty]
    private bool _isLive;
    public MotionProfile? Profile { get; init; }
    public bool IsHeader { get; init; }
    public string HeaderText { get; init; } = "";
    public bool IsActive { get; init; }
    /// <summary>목록에 업데이트 알림 표시</summary>
    public bool HasUpdate { get; init; }
    public string Name => Profile?.Name ?? HeaderText;
    public bool IsReadOnly => Profile?.IsReadOnly ?? false;
    public bool IsPreset => Profile?.IsPreset ?? false;

    public static ProfileItemVm Header(string text) => new() { IsHeader = true, HeaderText = text };
    public static ProfileItemVm For(MotionProfile p, bool active, bool hasUpdate = false) => new() { Profile = p, IsActive = active, HasUpdate = hasUpdate };
}
