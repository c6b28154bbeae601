using System;
using System.Collections.ObjectModel;
using System.IO;
using Avalonia.Threading;

namespace Dashboard.Services;

/// <summary>
/// Die Port-/Update-Diagnose wohnt im Einstellungen-Reiter — der Nutzer soll
/// beim Absturz nicht in TEMP graben. Alles wandert in den Ring UND in eine
/// Datei im AppData-Ordner (gleicher Pfad wie settings.json): so geht auch
/// eine Diagnose vom *vorigen* Lauf auf.
/// </summary>
public sealed class DebugLog
{
    /// <summary>Pfad der Log-Datei im AppData-Ordner.</summary>
    public static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TaldaLor", "Dashboard", "debug.log");

    /// <summary>
    /// Created on first use, after FilePath above, which the constructor reads; it trims the file
    /// and writes the session header, so the header lands before the first entry.
    /// </summary>
    public static DebugLog Instance { get; } = new();

    /// <summary>
    /// Caps only the in-memory ring; the file is bounded separately by the size check in the
    /// constructor.
    /// </summary>
    private const int MaxLines = 500;

    /// <summary>
    /// Bound to the UI, so it is only touched on the UI thread; Write marshals to it.
    /// </summary>
    public ObservableCollection<string> Lines { get; } = new();

    private readonly object _fileLock = new();

    private DebugLog()
    {
        try
        {
            // Kein Append-Endlos: ab ~1 MB einfach neu anfangen.
            if (File.Exists(FilePath) && new FileInfo(FilePath).Length > 1_000_000)
                File.Delete(FilePath);
        }
        catch
        {
        }

        WriteFile($"===== Dashboard-Session {DateTime.Now:yyyy-MM-dd HH:mm:ss} =====");
    }

    public void Write(string line)
    {
        var stamped = $"{DateTime.Now:HH:mm:ss.fff}  {line}";
        WriteFile(stamped);

        // Posting from a worker keeps entries in the order of the posts, yet a UI-thread call can
        // overtake posts still queued.
        if (Dispatcher.UIThread.CheckAccess())
            Append(stamped);
        else
            Dispatcher.UIThread.Post(() => Append(stamped));
    }

    private void WriteFile(string line)
    {
        // Diagnose darf die App nicht umwerfen.
        try
        {
            // Write may be called from several threads at once; the lock keeps lines from
            // interleaving in the file.
            lock (_fileLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, line + Environment.NewLine);
            }
        }
        catch
        {
        }
    }

    private void Append(string line)
    {
        Lines.Add(line);
        // A loop rather than a single removal also copes with the count somehow being more than
        // one over the cap.
        while (Lines.Count > MaxLines)
            Lines.RemoveAt(0);
    }
}
