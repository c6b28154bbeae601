using System.Globalization;

namespace Galtevex.Services.Import;

/// <summary>
/// Alt-Format: die Filterkette einer Achse mit dem Gesamt-Boost des Profils skalieren
/// (overall_boost 500 = ×1). Eine CROP-Stufe der Kette bleibt erhalten.
/// </summary>
public static class FilterScaler
{
    public static string ScaleFor(OldProfile p, OldDof d)
    {
        string f = string.IsNullOrWhiteSpace(d.filterstring) ? "VALUE" : d.filterstring.Trim();
        var stages = FilterDsl.Parse(f);
        // Unparsable text stays as it is; the core's validation reports it.
        if (stages == null) return f;
        double k = p.overall_boost / 500.0;
        if (k == 1.0) return FilterDsl.Serialize(stages);
        bool found = false;
        foreach (var st in stages)
        {
            if (!st.Name.Equals("GAIN", StringComparison.OrdinalIgnoreCase)) continue;
            found = true;
            double g = st.Params.Count > 0 && double.TryParse(st.Params[0], NumberStyles.Float,
                CultureInfo.InvariantCulture, out var v) ? v : 1.0;
            if (st.Params.Count == 0) st.Params.Add("");
            st.Params[0] = (g * k).ToString("0.######", CultureInfo.InvariantCulture);
        }
        return found ? FilterDsl.Serialize(stages) : FilterValues.SetScalar(f, "GAIN", k);
    }
}
