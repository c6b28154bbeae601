using System.Collections.Generic;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Dashboard.Config;

/// <summary>
/// Rig-Bilder (pics/rigs/&lt;RigType&gt;/) fuer den Bild-Wechsler im Rig-Tab, nach Dateiname sortiert.
/// </summary>
public static class RigImages
{
    private const string Base = "avares://Dashboard/Assets/pics/rigs/";

    /// <summary>
    /// Liefert eine leere Liste, wenn es fuer den Typ keine Bilder gibt oder ein Bild nicht
    /// geoeffnet werden kann.
    /// </summary>
    public static IReadOnlyList<Bitmap> Load(RigType type)
    {
        var list = new List<Bitmap>();
        try
        {
            var folder = new Uri(Base + type + "/");
            var uris = AssetLoader.GetAssets(folder, null)
                .Where(u => u.AbsolutePath.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                .OrderBy(u => u.AbsolutePath, StringComparer.Ordinal);
            foreach (var uri in uris)
                list.Add(new Bitmap(AssetLoader.Open(uri)));
        }
        catch
        {
            list.Clear();
        }
        return list;
    }
}
