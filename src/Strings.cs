/*
 * Fixed messages are constants; messages that carry numbers, paths or versions are methods that
 * format the values Program passes in.
 */
namespace BrameZo;

// Every line the installer shows the user, in one place.
internal static class Strings
{
    public const string SearchingForDrive = "Searching for a drive with enough free space...";
    public const string InstallingPrerequisites = "Installing the engine's prerequisites...";
    /// <summary>
    /// Printed once, each time the progress output switches to the download line.
    /// </summary>
    public const string PressEnterToPause = "Press Enter to pause or resume";
    public const string Paused = "Paused.";
    public const string Resumed = "Resumed.";
    /// <summary>
    /// Follows the handler setting the pause; the next input line toggles the pause off, and that
    /// release is what retries the file.
    /// </summary>
    public const string PressEnterToRetry = "Press Enter to retry, or Ctrl+C to stop.";
    public const string GameUpToDate = "The game is up to date.";
    /// <summary>
    /// Printed when an InstallLocationRejectedException reaches Main, just before another location
    /// is chosen.
    /// </summary>
    public const string LocationRejected = "The install location can't be written to; choosing another drive.";
    public const string Cancelled = "Cancelled.";
    public const string Done = "Done.";

    public static string InstallingTo(string root) => $"Installing to {root}";

    public static string DownloadingInstaller(string version) => $"Downloading installer build {version}...";

    /// <summary>
    /// completed and total come straight from GameInstaller's verify callback, so 3 and 3 reads
    /// "Verifying 3/3: School/gone.txt".
    /// </summary>
    public static string Verifying(string relativePath, int completed, int total) =>
        $"Verifying {completed}/{total}: {relativePath}";

    // A total of 0 means the sizes weren't known (the installer build), so only the bytes so far show.
    public static string Downloading(DownloadProgress progress) =>
        $"Downloading {progress.FilesCompleted}/{progress.TotalFiles} files, {progress.BytesDownloaded}"
        + (progress.TotalBytes > 0 ? $"/{progress.TotalBytes} bytes" : " bytes");

    public static string DownloadFailed(string url, string error) => $"Download of {url} keeps failing: {error}";

    /// <summary>
    /// orphansRemoved is the count of the sync result's orphaned files.
    /// </summary>
    public static string Synced(int filesDownloaded, long bytesDownloaded, int orphansRemoved) =>
        $"Downloaded {filesDownloaded} files ({bytesDownloaded} bytes), removed {orphansRemoved} orphaned files.";
}
