using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Galtevex.Models;

/// <summary>One cached parameter, observable so bound views refresh in place when a
/// new value lands.</summary>
public partial class RigReadbackItem : ObservableObject
{
    /// <summary>
    /// For actuator rows this is the composite cache key, not the wire id 16.
    /// </summary>
    public int Id { get; init; }
    public string Label { get; init; } = "";
    [ObservableProperty] private int _value;
}

/// <summary>Host-side mirror of the rig's parameter cache, keyed by wire id, one item
/// per key in insertion order. Actuator values (id 16) are keyed per step.</summary>
public sealed class RigReadback
{
    /// <summary>
    /// Lookup index over Items; both must change together, as in ApplyItem and Clear.
    /// </summary>
    private readonly Dictionary<int, RigReadbackItem> _byId = new();

    /// <summary>Observable backing collection, insertion-ordered.</summary>
    public ObservableCollection<RigReadbackItem> Items { get; } = new();

    /// <summary>Cache key for an actuator step — high bits above the 16-bit wire id keep
    /// every step's row distinct.</summary>
    private const int ActuatorKeyBase = 0x10000;

    /// <summary>
    /// Apply one already-decoded parameter.
    /// </summary>
    public void Apply(int id, int wert)
    {
        // Id 16 packs two bytes: the step sits in bits 8 to 15 and the value in the low byte.
        // Example: 0x0305 stores 5 under key 0x10003, labelled "Actuator 3".
        if (id == 16)
        {
            // Only 8 bits are kept, so at most 256 actuator rows exist; higher bits of wert are
            // dropped.
            var step = (wert >> 8) & 0xff;
            ApplyItem(ActuatorKeyBase | step, $"Actuator {step}", wert & 0xff);
        }
        else
            ApplyItem(id, LabelFor(id), wert);
    }

    private void ApplyItem(int key, string label, int value)
    {
        if (_byId.TryGetValue(key, out var existing))
        {
            // Update in place so bound views rebind without an
            // add/remove flicker.
            existing.Value = value;
            return;
        }

        // New keys are appended, so rows keep the order in which their ids first arrived.
        var item = new RigReadbackItem { Id = key, Label = label, Value = value };
        _byId[key] = item;
        Items.Add(item);
    }

    /// <summary>Drop every cached value.</summary>
    public void Clear()
    {
        _byId.Clear();
        Items.Clear();
    }

    /// <summary>
    /// Ids with no name fall back to their hex id, for example 200 becomes "id 0x00C8".
    /// </summary>
    private static string LabelFor(int id) => id switch
    {
        0 => "Rig state",
        1 => "Port id",
        2 => "FW version",
        5 => "Soft emergency",
        6 => "Online status",
        7 => "Shutdown",
        8 => "Factory reset",
        48 => "Master gain",
        49 => "Master gain (set ack)",
        64 => "Filter size",
        65 => "Filter enabled",
        66 => "Spike filter mode",
        67 => "Spike level",
        68 => "Spike window",
        69 => "Spike smooth",
        70 => "Belt retreat",
        81 => "COR pitch (forward)",
        82 => "COR pitch (up)",
        83 => "COR roll (sideways)",
        84 => "COR roll (up)",
        85 => "COR yaw (sideways)",
        86 => "COR yaw (forward)",
        128 => "Go online (homing)",
        _ => $"id 0x{id:X4}"
    };
}
