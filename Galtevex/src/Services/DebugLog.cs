/*
 * Records each log line in two places: a file under the user's application data folder and an
 * observable list for display. Write stamps the line with the time and level, appends it to the
 * file under a lock, then adds it to the list. It adds directly when called on the UI thread and
 * posts there otherwise, so the list is only changed on the UI thread. The singleton is built on
 * first access; its constructor deletes an oversized file and writes a session header. File errors
 * are swallowed.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using Avalonia.Threading;

namespace Galtevex.Services
{
    /// Zentraler Logger: jede Zeile geht in eine feste Logdatei und in die
    /// sichtbare Zeilenliste fuer das Log-Panel (max. 2000 Zeilen).
    public sealed class DebugLog
    {
        /// Fester Diagnose-Pfad unter AppData; steht vor Instance, weil der
        /// Konstruktor ihn bereits benutzt.
        public static string FilePath { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "TaldaLor", "Galtevex", "debug.log");

        public static DebugLog Instance { get; } = new();

        public ObservableCollection<string> Lines { get; } = new();

        private const int MaxLines = 2000;
        private readonly object _fileLock = new();

        private DebugLog()
        {
            // Recycle nach >1MB, damit die Datei bei Dauer-Debug nicht wuchert.
            try
            {
                // A file over 1,000,000 bytes is deleted before the header is written, so the
                // session starts a fresh file; if this fails, the old file is kept.
                if (File.Exists(FilePath) && new FileInfo(FilePath).Length > 1_000_000)
                    File.Delete(FilePath);
            }
            catch { }
            WriteFile($"===== Galtevex-Session {DateTime.Now:yyyy-MM-dd HH:mm:ss} =====");
        }

        public void Write(string level, string message)
        {
            var line = $"{DateTime.Now:HH:mm:ss.fff} [{level}] {message}";
            WriteFile(line);
            if (Dispatcher.UIThread.CheckAccess())
                Append(line);
            else
                Dispatcher.UIThread.Post(() => Append(line));
        }

        private void WriteFile(string line)
        {
            try
            {
                // The lock serializes appends from threads logging at the same time, and the
                // directory is recreated in case it was removed.
                lock (_fileLock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                    File.AppendAllText(FilePath, line + Environment.NewLine);
                }
            }
            catch { }
        }

        private void Append(string line)
        {
            // Trimming drops the oldest entries first: at 2001 lines, one RemoveAt(0) brings the
            // count back to 2000.
            Lines.Add(line);
            while (Lines.Count > MaxLines) Lines.RemoveAt(0);
        }

        public void Info(string m) => Write("INFO", m);
        public void Warn(string m) => Write("WARN", m);
        public void Error(string m) => Write("ERR", m);

        public void Clear()
        {
            if (Dispatcher.UIThread.CheckAccess()) Lines.Clear();
            else Dispatcher.UIThread.Post(() => Lines.Clear());
        }
    }
}
