using System;
using System.IO;
using System.Text;

namespace KorektorKsef4Ins.Services
{
    /// <summary>
    /// Prosty logger zapisujący komunikaty do widoku oraz opcjonalnie do pliku tekstowego.
    /// </summary>
    public class LogService
    {
        private readonly StringBuilder _buffer = new StringBuilder();
        private readonly object _sync = new object();

        /// <summary>Zdarzenie powiadamiające interfejs o nowej linii w logu.</summary>
        public event EventHandler<string> LineAdded;

        /// <summary>
        /// Dodaje linię do logu (bufor w pamięci + zdarzenie LineAdded).
        /// </summary>
        public void AppendLine(string text)
        {
            var timestamp = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}]";
            var line = timestamp + " " + text;
            // The buffer is guarded by the lock. The event is raised outside it, on the caller's
            // thread, so handlers must marshal to the UI themselves.
            lock (_sync) _buffer.AppendLine(line);
            LineAdded?.Invoke(this, line);
        }

        /// <summary>Czyści bufor logu w pamięci.</summary>
        public void Clear()
        {
            // Raises no event; a view holding log text must clear it itself.
            lock (_sync) _buffer.Clear();
        }

        /// <summary>
        /// Zapisuje cały log do pliku tekstowego w folderze wskazanym przez użytkownika.
        /// </summary>
        public void SaveToFile(string fullPath)
        {
            // An empty or whitespace path throws.
            if (string.IsNullOrWhiteSpace(fullPath))
                throw new Exception("Nie wskazano ścieżki zapisu logu.");

            var dir = Path.GetDirectoryName(fullPath);
            // Missing folders are created and an existing file is overwritten. Encoding.UTF8
            // writes a byte order mark.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            string text;
            lock (_sync) text = _buffer.ToString();
            File.WriteAllText(fullPath, text, Encoding.UTF8);
        }
    }
}
