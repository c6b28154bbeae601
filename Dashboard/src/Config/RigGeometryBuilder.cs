using System.Collections.Generic;
using Dashboard.ViewModels.Config;
using PeterO.Cbor;
using TaldaLor.RigConfig;
using TaldaLor.RigLink.Geometry;

namespace Dashboard.Config;

/// <summary>
/// Rig-Geometrie aus dem Stand des Config-Fensters: die Reiter werden wie beim Senden in eine
/// CBOR-Map geschrieben und dann wie ein 250er-Readout gelesen (RigGeometryCbor), so sehen
/// 3D-View und Coverage genau das, was der Controller bekaeme.
/// </summary>
public static class RigGeometryBuilder
{
    public static RigGeometry FromConfig(RigTabViewModel rig, IReadOnlyList<ActuatorVm> actuators)
        => RigGeometryFactory.Build(Input(rig, actuators));

    /// <summary>frame.json fuer den 3D-View; ohne Rig-Tab der leere Frame "{}".</summary>
    public static string FrameJson(RigTabViewModel? rig, IReadOnlyList<ActuatorVm>? actuators, double[]? pose)
    {
        var acts = actuators ?? rig?.Actuators?.Actuators;
        if (rig is null || acts is null) return "{}";
        return RigGeometryFactory.FrameJson(Input(rig, acts), pose);
    }

    private static GeometryInput Input(RigTabViewModel rig, IReadOnlyList<ActuatorVm> actuators)
    {
        var map = CBORObject.NewMap();
        RigConfigCbor.Write(map, rig);
        ActuatorCbor.Write(map, actuators);
        if (rig.Collision is not null && rig.Actuators is not null)
            CollisionCbor.Write(map, rig.Collision, rig.Actuators);
        // ReadGeometry liefert fuer eine Map immer ein Ergebnis (fehlende Keys = 0).
        return RigGeometryCbor.ReadGeometry(map)!;
    }
}
