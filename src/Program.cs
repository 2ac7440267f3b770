namespace BrameZo;

using BrameZo.Models;
using System.IO;
using System.Net.Http;

// The console start: chooses the install location, then brings the installer build, the game and the
// engine's prerequisites up to date, once.
internal static class Program
{
    // Which progress line ("verify" or "download") is being rewritten, so a switch to the other one,
    // or any other output, starts on a fresh line.
    private static string? _progressLine;

    internal static async Task<int> Main()
    {
        using var cts = new CancellationTokenSource();
        // Cancelling the token rather than letting Ctrl+C kill the process lets every call stop cleanly.
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            cts.Cancel();
        };

        Action<string> onStatus = Console.WriteLine;
        Migration.Result chosen = Migration.EnsureInstallLocationChosen(onStatus);
        if (!chosen.Success)
        {
            Console.WriteLine(chosen.ErrorMessage);
            return 1;
        }

        var pause = new PauseController();
        bool inputEnded = false;
        // Each line on standard input toggles the pause; a blocked ReadLine can't be interrupted, so it
        // runs on its own thread until input ends.
        _ = Task.Run(() =>
        {
            while (Console.ReadLine() is not null)
            {
                pause.Toggle();
                EndProgressLine();
                Console.WriteLine(pause.IsPaused ? Strings.Paused : Strings.Resumed);
            }

            inputEnded = true;
        });

        async Task<bool> OnPersistentFailure(string url, Exception error)
        {
            EndProgressLine();
            Console.WriteLine(Strings.DownloadFailed(url, error.Message));
            // With standard input gone nobody can answer, so the download is given up.
            if (inputEnded)
            {
                return false;
            }

            pause.SetPaused(true);
            Console.WriteLine(Strings.PressEnterToRetry);
            await pause.WaitIfPausedAsync().WaitAsync(cts.Token);
            return true;
        }

        using var http = new HttpClient();
        var downloader = new Downloader(http);
        while (true)
        {
            try
            {
                await RunAsync(http, downloader, pause, OnPersistentFailure, onStatus, cts.Token);
                return 0;
            }
            catch (InstallLocationRejectedException)
            {
                EndProgressLine();
                Console.WriteLine(Strings.LocationRejected);
                Migration.Result reselected = Migration.ReselectLocation(onStatus);
                if (!reselected.Success)
                {
                    Console.WriteLine(reselected.ErrorMessage);
                    return 1;
                }
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                EndProgressLine();
                Console.WriteLine(Strings.Cancelled);
                return 1;
            }
            catch (Exception ex)
            {
                Logger.Log($"Program: {ex}");
                EndProgressLine();
                Console.WriteLine(ex.Message);
                return 1;
            }
        }
    }

    private static async Task RunAsync(
        HttpClient http,
        Downloader downloader,
        PauseController pause,
        Downloader.PersistentFailureHandler onPersistentFailure,
        Action<string> onStatus,
        CancellationToken ct)
    {
        var client = new ManifestClient(http);
        string vault = await client.FetchCurrentVaultAsync(ct);
        VersionManifest versions = await client.FetchVersionManifestAsync(vault, ct);
        var (cachedInstallerVersion, cachedGameManifestVersion) = ManifestClient.ReadCachedVersions();

        if (cachedInstallerVersion != versions.InstallerVersion)
        {
            Console.WriteLine(Strings.DownloadingInstaller(versions.InstallerVersion));
            string destPath = Path.Combine(AppPaths.Root, Path.GetFileName(new Uri(versions.InstallerUrl).LocalPath));
            // The version manifest gives no size, so the progress total stays 0.
            await downloader.DownloadAllAsync(
                [(versions.InstallerUrl, destPath, 0, versions.InstallerSha256)], PrintDownloadProgress, pause, onPersistentFailure, ct);
            EndProgressLine();
            ManifestClient.WriteCachedInstallerVersion(versions.InstallerVersion);
        }

        if (cachedGameManifestVersion != versions.GameManifestVersion)
        {
            FileManifest fileManifest = await client.FetchFileManifestAsync(versions.GameManifestUrl, ct);
            GameInstaller.SyncResult result = await new GameInstaller(downloader).SyncAsync(
                fileManifest,
                PrintDownloadProgress,
                (path, completed, total) => PrintProgress("verify", Strings.Verifying(path, completed, total)),
                pause,
                onPersistentFailure,
                ct);
            EndProgressLine();
            Console.WriteLine(Strings.Synced(result.FilesDownloaded, result.BytesDownloaded, result.OrphanedFiles.Count));
            ManifestClient.WriteCachedGameManifestVersion(fileManifest.Version);
        }
        else
        {
            Console.WriteLine(Strings.GameUpToDate);
        }

        Prerequisites.RunIfNeeded(onStatus);
        Console.WriteLine(Strings.Done);
    }

    private static void PrintDownloadProgress(DownloadProgress progress) =>
        PrintProgress("download", Strings.Downloading(progress));

    private static void PrintProgress(string line, string text)
    {
        if (_progressLine != line)
        {
            EndProgressLine();
            if (line == "download")
            {
                Console.WriteLine(Strings.PressEnterToPause);
            }

            _progressLine = line;
        }

        // Padded so a shorter text fully covers the longer one it rewrites.
        Console.Write("\r" + text.PadRight(79));
    }

    private static void EndProgressLine()
    {
        if (_progressLine is not null)
        {
            Console.WriteLine();
            _progressLine = null;
        }
    }
}
