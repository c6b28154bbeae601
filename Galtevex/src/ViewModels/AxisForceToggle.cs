/*
 * Keeps one axis's force mapping in step with a toggle: turning IsOn on adds the force's Id to the
 * axis Mapping, and turning it off removes it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Galtevex.Models;

namespace Galtevex.ViewModels;

/// <summary>축 카드 안의 포스 토글 — 체크하면 그 축 mapping에 포스가 추가된다</summary>
public partial class AxisForceToggle : ObservableObject
{
    private readonly CfAxis _axis;

    public CfForce Force { get; }

    [ObservableProperty]
    private bool _isOn;

    /// <summary>
    /// This runs only on an actual change of IsOn, so constructing a toggle leaves Mapping as it
    /// is.
    /// </summary>
    partial void OnIsOnChanged(bool value)
    {
        if (value)
        {
            _axis.Mapping.Add(Force.Id);
        }
        else
        {
            _axis.Mapping.Remove(Force.Id);
        }
    }

    public AxisForceToggle(CfAxis axis, CfForce force)
    {
        _axis = axis;
        Force = force;
    }
}
