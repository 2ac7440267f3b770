namespace BrameZo;

using System.IO;

// Installer diagnostics go to a %TEMP% file rather than a folder under the install root.
internal static class Logger
{
    private static readonly object Lock = new();
    private static string? _logPath;

    private static string LogPath
    {
        get
        {
            if (_logPath is null)
            {
                // The path is fixed per process; the truncation below runs on first use only.
                _logPath = Path.Combine(Path.GetTempPath(), "BrameZo.log");
                // Truncate once per process so a single session doesn't interleave output from a
                // previous one; every later append within this run accumulates in order.
                try
                {
                    File.WriteAllText(_logPath, string.Empty);
                }
                catch
                {
                    // Diagnostics only — never worth failing startup over.
                }
            }

            return _logPath;
        }
    }

    // Each append serializes on the lock, since several threads may log at once.
    public static void Log(string message)
    {
        // Timestamp is formatted outside the lock to keep the locked section short.
        string line = $"[{DateTime.Now:HH:mm:ss.fff}] {message}";

        lock (Lock)
        {
            try
            {
                File.AppendAllText(LogPath, line + Environment.NewLine);
            }
            catch
            {
                // Diagnostics only — never worth failing startup over.
            }
        }
    }
}
