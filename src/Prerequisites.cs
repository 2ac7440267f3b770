namespace BrameZo;

using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

// Runs the runtime prerequisite installer only when its hash differs from the stored marker,
// not on every launch.
internal static class Prerequisites
{
    private static string PrereqExePath =>
        Path.Combine(AppPaths.SchoolDir, "Engine", "Extras", "Redist", "en-us", "UEPrereqSetup_x64.exe");

    public static void RunIfNeeded(Action<string> onStatus)
    {
        // No installer on disk means nothing to do; the marker is left untouched.
        if (!File.Exists(PrereqExePath))
        {
            return;
        }

        string currentHash;
        using (FileStream stream = File.OpenRead(PrereqExePath))
        {
            currentHash = Convert.ToHexStringLower(SHA256.HashData(stream));
        }

        string? storedHash = File.Exists(AppPaths.PrereqMarkerPath) ? File.ReadAllText(AppPaths.PrereqMarkerPath).Trim() : null;

        // A missing marker gives null, which never equals a hash, so the first run always
        // installs.
        if (string.Equals(currentHash, storedHash, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        onStatus(Strings.InstallingPrerequisites);

        var psi = new ProcessStartInfo(PrereqExePath, "/quiet /norestart")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        using Process? process = Process.Start(psi);
        // Blocks the calling thread until the installer exits.
        process?.WaitForExit();

        // 0 = success, 3010 = success but needs a restart to fully take effect. Either way the
        // prerequisites are installed well enough to proceed; not a blocker for launching.
        bool succeeded = process is not null && (process.ExitCode == 0 || process.ExitCode == 3010);
        // On failure the marker isn't written, so the installer runs again on the next launch.
        if (succeeded)
        {
            Directory.CreateDirectory(AppPaths.VersionDir);
            File.WriteAllText(AppPaths.PrereqMarkerPath, currentHash);
        }
    }
}
