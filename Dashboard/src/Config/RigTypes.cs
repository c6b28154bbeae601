global using RigTypeOption = Dashboard.Config.EnumOption<Dashboard.Config.RigType>;

using System.Collections.Generic;
using TaldaLor.RigLink.Geometry;

namespace Dashboard.Config;

/// <summary>
/// Rig-Typ-Auswahl fuer die Combo im Rig-Tab: jede RigType mit ihrem [Description]-Text.
/// Eine Option ist eine EnumOption&lt;RigType&gt; (Alias RigTypeOption).
/// </summary>
public static class RigTypes
{
    public static IReadOnlyList<RigTypeOption> All { get; } = EnumOptions.For<RigType>();

    /// <summary>Die Option zu <paramref name="type"/>; unbekannte Werte geben die erste Option.</summary>
    public static RigTypeOption Option(RigType type) => EnumOptions.Find(All, type);
}

/// <summary>
/// Welche Gruppen der Rig-Tab je Rig-Typ zeigt. Die Einteilung kommt aus der Geometrie-Bibliothek
/// (<see cref="RigGeometryKind.Classify"/>): Stewart-Rigs (6dof, Custom) gegen die SFX-/PT-Rigs
/// mit drei oder vier Eckaktuatoren, dazu Traction Loss und Surge.
/// </summary>
public static class RigUiRules
{
    private static RigGeometryKind Kind(RigType type) => RigGeometryKind.Classify((int)type);

    /// <summary>Sechs-Bein-Plattform (Stewart), Custom eingeschlossen.</summary>
    public static bool IsStewart(RigType type) => Kind(type).Family == RigFamily.Stewart;

    /// <summary>Stewart-Rig mit Drehaktuatoren (Kurbel + Stange) statt Linearaktuatoren.</summary>
    public static bool IsRotating(RigType type) => type == RigType.RotatingActuator6Dof;

    /// <summary>SFX- oder Pitch&amp;Tilt-Rig (Eck-Aktuatoren).</summary>
    public static bool IsSfxOrPt(RigType type) => !IsStewart(type);

    /// <summary>L3/L4 (Basis-Dreieck) gibt es nur bei Stewart-Rigs.</summary>
    public static bool ShowL3L4(RigType type) => IsStewart(type);

    public static bool ShowTractionLoss(RigType type) => Kind(type).HasTractionLoss;

    public static bool ShowSurge(RigType type) => Kind(type).HasSurge;

    /// <summary>Die Gruppe "Extra Geometry" haelt Traction Loss und Surge.</summary>
    public static bool ShowExtraGeometry(RigType type) => ShowTractionLoss(type) || ShowSurge(type);
}
