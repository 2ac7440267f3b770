namespace BrameZo;

using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;

// Downloads a batch of files a few at a time, streaming each straight to disk and hashing it as it is
// written, so a file is never held in memory and never read back to be checked.
internal sealed class Downloader
{
    private const int MaxConcurrentDownloads = 4;
    private const int AttemptsBeforeAskingUser = 3;
    private const int BufferSize = 81920;

    // Same throttle as GameInstaller's verify progress.
    private const int ProgressReportIntervalMs = 100;

    private readonly HttpClient _http;

    public Downloader(HttpClient http)
    {
        _http = http;
    }

    // Called once a file has failed AttemptsBeforeAskingUser times in a row: true tries it that many
    // times again, false gives up and the batch fails with that error.
    public delegate Task<bool> PersistentFailureHandler(string url, Exception error);

    public async Task DownloadAllAsync(
        IReadOnlyList<(string Url, string DestPath, long Size, string Sha256Hex)> files,
        Action<DownloadProgress> onProgress,
        PauseController pause,
        PersistentFailureHandler onPersistentFailure,
        CancellationToken ct)
    {
        long totalBytes = files.Sum(f => f.Size);
        long bytesDownloaded = 0;
        int filesCompleted = 0;
        var progressLock = new object();
        var progressWatch = Stopwatch.StartNew();
        // One full interval in the past, so the first report goes out at once.
        long lastProgressAt = -ProgressReportIntervalMs;

        // Workers report deltas; the running totals and the throttle live under one lock so the
        // reported numbers never go out of order.
        void Report(long bytesDelta, int filesDelta)
        {
            lock (progressLock)
            {
                bytesDownloaded += bytesDelta;
                filesCompleted += filesDelta;
                long now = progressWatch.ElapsedMilliseconds;
                if (now - lastProgressAt >= ProgressReportIntervalMs || filesCompleted == files.Count)
                {
                    lastProgressAt = now;
                    onProgress(new DownloadProgress(bytesDownloaded, totalBytes, filesCompleted, files.Count));
                }
            }
        }

        var options = new ParallelOptions { MaxDegreeOfParallelism = MaxConcurrentDownloads, CancellationToken = ct };
        await Parallel.ForEachAsync(files, options, async (file, token) =>
        {
            while (true)
            {
                Exception? lastError = null;
                for (int attempt = 1; attempt <= AttemptsBeforeAskingUser; attempt++)
                {
                    long written = 0;
                    try
                    {
                        await pause.WaitIfPausedAsync().WaitAsync(token);
                        await DownloadOnceAsync(file.Url, file.DestPath, file.Sha256Hex, pause, read =>
                        {
                            written += read;
                            Report(read, 0);
                        }, token);
                        Report(0, 1);
                        return;
                    }
                    // Cancellation (Ctrl+C, or another worker's fatal error) and a rejected install
                    // location end the batch; anything else is a failed attempt.
                    catch (Exception ex) when (ex is not InstallLocationRejectedException && !token.IsCancellationRequested)
                    {
                        Logger.Log($"Downloader: attempt {attempt} for {file.Url} failed: {ex.Message}");
                        Report(-written, 0);
                        lastError = ex;
                    }
                }

                if (!await onPersistentFailure(file.Url, lastError!))
                {
                    throw lastError!;
                }
            }
        });
    }

    private async Task DownloadOnceAsync(
        string url, string destPath, string sha256Hex, PauseController pause, Action<int> onBytes, CancellationToken ct)
    {
        using HttpResponseMessage response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        await using Stream source = await response.Content.ReadAsStreamAsync(ct);

        FileStream target;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
            target = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, useAsync: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw Rejected(destPath, ex);
        }

        await using (target)
        {
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            byte[] buffer = new byte[BufferSize];
            int read;
            while ((read = await source.ReadAsync(buffer, ct)) > 0)
            {
                sha.AppendData(buffer, 0, read);
                try
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), ct);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    throw Rejected(destPath, ex);
                }

                onBytes(read);
                // Between chunks, so a pause holds every worker within one chunk.
                await pause.WaitIfPausedAsync().WaitAsync(ct);
            }

            try
            {
                // Flushed here rather than on dispose, so a full disk shows up as a write failure.
                await target.FlushAsync(ct);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw Rejected(destPath, ex);
            }

            string actualHex = Convert.ToHexStringLower(sha.GetHashAndReset());
            if (!string.Equals(actualHex, sha256Hex, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException($"SHA-256 of {url} is {actualHex}, expected {sha256Hex}");
            }
        }
    }

    // A file that can't be created or written is the install location's fault (disk full, no access),
    // not the server's, so retrying can't help: the caller moves the install elsewhere.
    private static InstallLocationRejectedException Rejected(string destPath, Exception ex)
    {
        Logger.Log($"Downloader: can't write '{destPath}', rejecting the install location: {ex.Message}");
        return new InstallLocationRejectedException();
    }
}
