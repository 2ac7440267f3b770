namespace BrameZo;

using System.IO;
using System.Linq;

// Picks the install drive at runtime (the fixed drive with the most free space and at least the
// minimum required). Only runs when no install root exists yet, so an existing install isn't
// relocated on a later launch.
internal static class Migration
{
    // 60 GB minimum free space.
    private const long MinFreeBytes = 60L * 1024 * 1024 * 1024;

    /// <summary>
    /// ErrorMessage is null whenever Success is true.
    /// </summary>
    public readonly record struct Result(bool Success, string? ErrorMessage);

    public static Result EnsureInstallLocationChosen(Action<string> onStatus)
    {
        // An existing root short-circuits, so drive space is never rechecked on later launches.
        if (AppPaths.RootExists())
        {
            return new Result(Success: true, ErrorMessage: null);
        }

        return ChooseAndRegisterDrive(onStatus, excludeDrive: null);
    }

    public static Result ReselectLocation(Action<string> onStatus)
    {
        // Excludes the currently registered drive so a different one is picked.
        string? registeredPath = AppPaths.ReadRegisteredInstallPath();
        // Only the drive part is kept, e.g. "D:\CyveVik" yields "D:\".
        string? currentRoot = string.IsNullOrEmpty(registeredPath) ? null : Path.GetPathRoot(registeredPath);
        return ChooseAndRegisterDrive(onStatus, excludeDrive: currentRoot);
    }

    private static Result ChooseAndRegisterDrive(Action<string> onStatus, string? excludeDrive)
    {
        onStatus(Strings.SearchingForDrive);

        string? bestDrive = FindBestDrive(excludeDrive);
        if (bestDrive is null)
        {
            Logger.Log($"Migration: no fixed drive with enough free space found (excludeDrive={excludeDrive ?? "none"})");
            // Kept in step with MinFreeBytes by hand.
            return new Result(Success: false, ErrorMessage: "No fixed drive with at least 60 GB free space was found.");
        }

        string root = Path.Combine(bestDrive, "CyveVik");
        onStatus(Strings.InstallingTo(root));

        try
        {
            Directory.CreateDirectory(root);
        }
        catch (Exception ex)
        {
            Logger.Log($"Migration: failed to create {root}: {ex.Message}");
            return new Result(Success: false, ErrorMessage: $"Failed to create {root}: {ex.Message}");
        }

        // Registration happens only after the directory was created, so a failed create leaves the
        // previous registration intact.
        AppPaths.WriteRegisteredInstallPath(root);
        Logger.Log($"Migration: install location set to {root}");
        return new Result(Success: true, ErrorMessage: null);
    }

    // Orders all eligible drives by free space and takes the first; excludeDrive only filters the
    // candidate list.
    private static string? FindBestDrive(string? excludeDrive)
    {
        return DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
            .Where(d => d.AvailableFreeSpace >= MinFreeBytes)
            .Select(d => d.RootDirectory.FullName.TrimEnd('\\'))
            // TrimEnd('\\') because DriveInfo.RootDirectory ends in a backslash ("D:\"), so both
            // sides are compared without it.
            .Where(root => excludeDrive is null
                || !string.Equals(root, excludeDrive.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(root => new DriveInfo(root).AvailableFreeSpace)
            .FirstOrDefault();
    }
}
