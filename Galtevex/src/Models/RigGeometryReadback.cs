using System;
using TaldaLor.RigConfig;
using TaldaLor.RigLink.Geometry;

namespace Galtevex.Models;

/// <summary>Host-side mirror of the rig's geometry readback.</summary>
public sealed class RigGeometryReadback
{
    /// <summary>Last good reply, retained read-only.</summary>
    public byte[]? Raw { get; private set; }
    /// <summary>Last good geometry input parsed from <see cref="Raw"/>.</summary>
    public GeometryInput? Input { get; private set; }
    /// <summary>Rig geometry built from <see cref="Input"/>,
    /// or null while no reading is available.</summary>
    public RigGeometry? Geometry { get; private set; }
    /// <summary>
    /// No reading gives RigTypeNames.Unknown.
    /// </summary>
    public int RigTypeCode => Input?.RigTypeCode ?? RigTypeNames.Unknown;
    /// <summary>Serial off the last good reply (null until one arrived).</summary>
    public string? SerialB64 { get; private set; }

    public event Action? Updated;
    public bool HasData => Geometry is not null;

    /// <summary>Apply a reply. On a good parse the stored reading is replaced and the
    /// Updated event fires.</summary>
    public bool Apply(byte[] raw)
    {
        // Parse first and write state only on success, so a bad reply leaves the last good reading
        // untouched.
        var input = RigGeometryCbor.FromMsg250(raw);
        if (input is null) return false;
        Raw = raw;
        Input = input;
        // Geometry is rebuilt from the new input, so HasData stays true after the first good
        // reply.
        Geometry = RigGeometryFactory.Build(input);
        // A reply without a serial keeps the earlier one instead of clearing it.
        SerialB64 = RigGeometryCbor.SerialB64FromMsg250(raw) ?? SerialB64;
        // Fires only after every field is set, so handlers see a consistent reading.
        Updated?.Invoke();
        return true;
    }

    /// <summary>
    /// JSON frame of the current geometry, optionally at a pose. Null until a reading exists.
    /// </summary>
    public string? FrameJson(double[]? pose = null)
    {
        return Input is null ? null : RigGeometryFactory.FrameJson(Input, pose);
    }
}
