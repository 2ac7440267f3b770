/*
 * Runs Downloader against a local HTTP server and checks retries with the user prompt, pausing
 * between chunks, cancellation and an unwritable destination, mostly by counting the server's
 * recorded requests and the progress reports.
 */
namespace BrameZo.Tests;

using System.IO;

public sealed class DownloaderTests : IDisposable
{
    private readonly TempInstall _install = new();
    private readonly TestServer _server = new();
    private readonly HttpClient _http = new();

    public void Dispose()
    {
        _http.Dispose();
        _server.Dispose();
        _install.Dispose();
    }

    /// <summary>
    /// Fails the test if the downloader ever asks the user; it throws on the call itself rather
    /// than returning a faulted task.
    /// </summary>
    private static Task<bool> NeverAsked(string url, Exception error) => throw new Xunit.Sdk.XunitException("not expected: " + url);

    [Fact]
    public async Task WrongHashIsRetriedThenHandedToTheUserWhoRetriesThenGivesUp()
    {
        var (size, _) = _server.Serve("a.txt", "actual content");
        // Two answers for two prompts: the first asks for another round, the second gives up.
        var answers = new Queue<bool>([true, false]);
        var dest = Path.Combine(_install.Root, "a.txt");

        await Assert.ThrowsAsync<InvalidDataException>(() => new Downloader(_http).DownloadAllAsync(
            [(_server.BaseUrl + "a.txt", dest, size, new string('0', 64))],
            _ => { }, new PauseController(), (_, _) => Task.FromResult(answers.Dequeue()), CancellationToken.None));

        Assert.Empty(answers);
        // Three attempts before each of the two prompts: 3 + 3 = 6 requests, and giving up
        // rethrows the last attempt's InvalidDataException.
        Assert.Equal(6, _server.Requests.Count);
    }

    [Fact]
    public async Task PauseHoldsTheDownloadBetweenChunksUntilResumed()
    {
        string text = new string('x', 1_000_000);
        var (size, sha) = _server.Serve("big.bin", text);
        // The School subfolder doesn't exist yet, so the download must create it.
        var dest = Path.Combine(_install.Root, "School", "big.bin");
        var pause = new PauseController();
        var reports = new List<DownloadProgress>();

        Task download = new Downloader(_http).DownloadAllAsync(
            [(_server.BaseUrl + "big.bin", dest, size, sha)],
            p =>
            {
                reports.Add(p);
                // The first report goes out after the first chunk, because the throttle starts one
                // interval in the past; pausing here holds the worker at the wait after that
                // chunk.
                if (reports.Count == 1)
                {
                    pause.SetPaused(true);
                }
            },
            pause, NeverAsked, CancellationToken.None);

        await Task.Delay(500);
        Assert.False(download.IsCompleted);
        // No more reports can come while the worker waits between chunks.
        Assert.Single(reports);
        Assert.True(reports[0].BytesDownloaded < size);

        pause.SetPaused(false);
        await download;
        // The report for the last file always goes out, whatever the throttle, so the final
        // numbers are exact.
        Assert.Equal(new DownloadProgress(size, size, 1, 1), reports[^1]);
        Assert.Equal(text, File.ReadAllText(dest));
    }

    [Fact]
    public async Task CancellingMidFileEndsTheDownloadWithoutCountingAFailedAttempt()
    {
        var (size, sha) = _server.Serve("big.bin", new string('x', 1_000_000));
        using var cts = new CancellationTokenSource();
        var asked = new List<string>();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new Downloader(_http).DownloadAllAsync(
            [(_server.BaseUrl + "big.bin", Path.Combine(_install.Root, "big.bin"), size, sha)],
            _ => cts.Cancel(), new PauseController(), (url, _) => { asked.Add(url); return Task.FromResult(false); }, cts.Token));

        Assert.Empty(asked);
        Assert.Single(_server.Requests);
    }

    [Fact]
    public async Task BlockedDestinationRejectsTheInstallLocationWithoutRetry()
    {
        var (size, sha) = _server.Serve("a.txt", "content");
        // A file named School stands where the destination's folder must be created, so creating
        // the folder fails with an IO error.
        File.WriteAllText(Path.Combine(_install.Root, "School"), "a file where a folder must go");

        await Assert.ThrowsAsync<InstallLocationRejectedException>(() => new Downloader(_http).DownloadAllAsync(
            [(_server.BaseUrl + "a.txt", Path.Combine(_install.Root, "School", "a.txt"), size, sha)],
            _ => { }, new PauseController(), NeverAsked, CancellationToken.None));

        // The GET happens before the folder is created, so one request is made and the rejection
        // stops any retry.
        Assert.Single(_server.Requests);
    }
}
