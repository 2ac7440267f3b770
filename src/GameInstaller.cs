namespace BrameZo;

using BrameZo.Models;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

// Reconciles the install against a file manifest: classify every file (re-use local or re-download),
// download what's needed through Downloader, then clean up orphans against the full target manifest.
internal sealed class GameInstaller
{
    private readonly Downloader _downloader;

    // Throttles how often the verify step reports progress.
    private const int VerifyProgressReportIntervalMs = 100;

    public GameInstaller(Downloader downloader)
    {
        _downloader = downloader;
    }

    public async Task<SyncResult> SyncAsync(
        FileManifest manifest,
        Action<DownloadProgress> onProgress,
        Action<string, int, int> onVerifyProgress,
        PauseController pause,
        Downloader.PersistentFailureHandler onPersistentFailure,
        CancellationToken ct)
    {
        // The previous run's index is loaded before anything changes, so its keys are also the
        // candidate list for orphan removal at the end.
        IReadOnlyDictionary<string, LocalFileIndexEntry> localIndex = LocalFileIndex.Load(AppPaths.LocalFileIndexPath);
        Logger.Log($"SyncAsync: {manifest.Entries.Count} manifest entries, {localIndex.Count} cached local-index entries");

        // Classifying is sequential so the progress the verify step reports is strictly increasing.
        // It runs off the calling thread (Task.Run); VerifyProgressReportIntervalMs throttles how often
        // progress is reported, since the manifest can hold many entries.
        var (toDownload, newIndexEntries) = await Task.Run(() =>
        {
            var downloadPlan = new List<(string Url, string DestPath, long Size, string Sha256Hex, string RelativePath)>();
            var reusedEntries = new List<LocalFileIndexEntry>();
            int totalEntries = manifest.Entries.Count;
            var verifyWatch = Stopwatch.StartNew();
            // Starting one full interval in the past makes the very first entry report
            // immediately.
            long lastVerifyProgressAt = -VerifyProgressReportIntervalMs;

            for (int i = 0; i < totalEntries; i++)
            {
                ct.ThrowIfCancellationRequested();
                FileManifestEntry entry = manifest.Entries[i];
                // Any manifest path that escapes the root (for example via "..") aborts the whole
                // sync before a single byte is downloaded.
                if (!TryResolveUnderRoot(entry.RelativePath, out string destPath))
                {
                    throw new InvalidOperationException($"Manifest entry '{entry.RelativePath}' resolves outside the install root");
                }

                if (TryReuseExistingFile(entry, destPath, localIndex, out LocalFileIndexEntry? reused))
                {
                    reusedEntries.Add(reused!);
                }
                else
                {
                    downloadPlan.Add((BuildUrl(entry.RelativeUrl), destPath, entry.Size, entry.Sha256Hex, entry.RelativePath));
                }

                int completed = i + 1;
                long now = verifyWatch.ElapsedMilliseconds;
                // The last entry always reports, so the final callback shows completed equal to
                // totalEntries even when it falls inside the throttle window.
                if (now - lastVerifyProgressAt >= VerifyProgressReportIntervalMs || completed == totalEntries)
                {
                    lastVerifyProgressAt = now;
                    onVerifyProgress(entry.RelativePath, completed, totalEntries);
                }
            }

            return (downloadPlan, reusedEntries);
        }, ct);

        Logger.Log($"SyncAsync: classification done -- {toDownload.Count} files need downloading, {newIndexEntries.Count} reused as-is");

        if (toDownload.Count > 0)
        {
            await _downloader.DownloadAllAsync(
                toDownload.Select(f => (f.Url, f.DestPath, f.Size, f.Sha256Hex)).ToList(),
                onProgress,
                pause,
                onPersistentFailure,
                ct);

            // Record each downloaded file's size/timestamp into the same index persisted below.
            foreach (var (_, destPath, _, sha256, relativePath) in toDownload)
            {
                // Reads the length and timestamp after the download, so the next run's cheap
                // size+timestamp check matches this exact file.
                FileInfo info = new FileInfo(destPath);
                newIndexEntries.Add(new LocalFileIndexEntry(relativePath, info.Length, info.LastWriteTimeUtc, sha256));
            }
        }

        // The saved index holds only manifest entries; orphans are left out, so a failed delete
        // here is not retried on a later run.
        LocalFileIndex.Save(AppPaths.LocalFileIndexPath, newIndexEntries);

        // Orphan removal is done last, and only against the full target manifest, so it never
        // touches a file the manifest still lists.
        var manifestPaths = manifest.Entries.Select(e => e.RelativePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only paths the previous index recorded are considered, so files never tracked by the
        // installer are never deleted.
        var orphans = localIndex.Keys.Where(p => !manifestPaths.Contains(p)).ToList();
        foreach (string orphan in orphans)
        {
            // Orphan paths come from a local file, so they get the same root check; here an escape
            // is skipped rather than fatal.
            if (!TryResolveUnderRoot(orphan, out string orphanPath))
            {
                Logger.Log($"SyncAsync: skipping orphaned entry '{orphan}' that resolves outside the install root");
                continue;
            }

            try
            {
                if (File.Exists(orphanPath))
                {
                    File.Delete(orphanPath);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Best-effort cleanup: a file we couldn't delete (e.g. still locked) isn't worth
                // blocking the whole run over.
                Logger.Log($"SyncAsync: couldn't delete orphaned file '{orphan}': {ex.Message}");
            }
        }

        Logger.Log($"SyncAsync: complete -- downloaded {toDownload.Count} files, {orphans.Count} orphaned files removed from disk");

        // BytesDownloaded is the manifest sizes of planned files, e.g. three files of 10, 20 and
        // 30 bytes report 60.
        return new SyncResult(toDownload.Count, toDownload.Sum(f => f.Size), orphans);
    }

    // Cheap-first: a size+timestamp match against the previous run's recorded index skips re-hashing
    // anything that clearly hasn't changed. Only on a metadata mismatch does this fall back to a real hash.
    // A file whose on-disk length doesn't match the manifest's size can't match, so the full read is
    // skipped and the downloader overwrites it.
    internal static bool TryReuseExistingFile(
        FileManifestEntry entry,
        string destPath,
        IReadOnlyDictionary<string, LocalFileIndexEntry> localIndex,
        out LocalFileIndexEntry? indexEntry)
    {
        indexEntry = null;

        try
        {
            if (!File.Exists(destPath))
            {
                return false;
            }

            var info = new FileInfo(destPath);

            // The recorded hash must also equal the manifest's, so an unchanged local file is
            // still re-checked when the server's file changed.
            if (localIndex.TryGetValue(entry.RelativePath, out LocalFileIndexEntry? recorded)
                && recorded.Size == info.Length
                && recorded.LastWriteUtc == info.LastWriteTimeUtc
                && string.Equals(recorded.Sha256Hex, entry.Sha256Hex, StringComparison.OrdinalIgnoreCase))
            {
                indexEntry = recorded;
                return true;
            }

            // A length mismatch returns false without hashing, e.g. a 4 GB file is never read when
            // the sizes differ.
            if (info.Length != entry.Size)
            {
                return false;
            }

            using FileStream stream = File.OpenRead(destPath);
            string actualHex = Convert.ToHexStringLower(SHA256.HashData(stream));

            if (!string.Equals(actualHex, entry.Sha256Hex, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The new entry stores the current timestamp so the next run can take the cheap path.
            indexEntry = new LocalFileIndexEntry(entry.RelativePath, info.Length, info.LastWriteTimeUtc, entry.Sha256Hex);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Couldn't verify (locked, permissions, ...) — be safe and let the downloader overwrite it.
            Logger.Log($"TryReuseExistingFile: couldn't verify existing '{entry.RelativePath}', will re-download: {ex.Message}");
            indexEntry = null;
            return false;
        }
    }

    // Resolves a manifest-relative path against the install root and reports whether it stays inside it.
    private static bool TryResolveUnderRoot(string relativePath, out string fullPath)
    {
        string root = Path.GetFullPath(AppPaths.Root);
        string rootWithSeparator = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        fullPath = Path.GetFullPath(Path.Combine(root, relativePath));
        // Comparing against root plus separator rejects a sibling such as "D:\CyveVik2" that
        // shares the root's prefix.
        return fullPath.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase);
    }

    // BaseUrl always ends in "/", so this can't produce a doubled or missing slash at the join point.
    private static string BuildUrl(string relativeUrl)
    {
        return ManifestClient.BaseUrl + relativeUrl;
    }

    public sealed record SyncResult(int FilesDownloaded, long BytesDownloaded, IReadOnlyList<string> OrphanedFiles);
}
