using System.ComponentModel;
using System.Reflection;

namespace Dashboard.Config;

/// <summary>
/// Enum-Auswahl fuer Config-Combos (Werte + Display, wire-sicher ueber
/// Cast int-Wert↔Enum). Display kommt aus [Description]-Attributen.
/// </summary>
public sealed record EnumOption<T>(T Value, string Display) where T : struct, Enum
{
    public override string ToString() => Display;
}

public static class EnumOptions
{
    public static IReadOnlyList<EnumOption<T>> For<T>() where T : struct, Enum =>
        Enum.GetValues<T>().Select(v => new EnumOption<T>(v, Describe<T>(v))).ToList();

    public static EnumOption<T> Find<T>(IReadOnlyList<EnumOption<T>> all, T value) where T : struct, Enum =>
        all.FirstOrDefault(o => o.Value.Equals(value)) ?? all[0];

    /// <summary>[Description] von v — Fallback: Name des Enum-Werts.</summary>
    private static string Describe<T>(T value) where T : struct, Enum
    {
        FieldInfo? f = typeof(T).GetField(value.ToString());
        // The lookup uses the value's name; a value that matches no named member has no field and
        // shows its plain text.
        return f?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();
    }
}
