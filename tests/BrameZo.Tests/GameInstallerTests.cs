/*
 * Runs GameInstaller.SyncAsync against files served over local HTTP, checking what is downloaded,
 * reused, verified and removed, and that paths are checked before any request.
 */
namespace BrameZo.Tests;

using BrameZo.Models;
using System.Security.Cryptography;

public sealed class GameInstallerTests : IDisposable
{
    private readonly TempInstall _install = new();
    private readonly TestServer _server = new();
    private readonly HttpClient _http = new();
    private readonly List<(string Path, int Completed, int Total)> _verified = [];

    public GameInstallerTests()
    {
        // Process-wide, so the manifest base URL resolves against this server, where Serve
        // publishes each file under "files/".
        Environment.SetEnvironmentVariable("CYVEVIK_MANIFEST_BASE_URL", _server.BaseUrl);
    }

    public void Dispose()
    {
        _http.Dispose();
        _server.Dispose();
        _install.Dispose();
    }

    private FileManifestEntry Serve(string path, string text)
    {
        // Serving the same path again replaces its content, which is how a changed file is made.
        var (size, sha) = _server.Serve("files/" + path, text);
        return new FileManifestEntry(path, size, sha, "files/" + path);
    }

    private Task<GameInstaller.SyncResult> SyncAsync(params FileManifestEntry[] entries)
    {
        return new GameInstaller(new Downloader(_http)).SyncAsync(
            new FileManifest { Version = "1", Entries = entries },
            _ => { },
            (path, completed, total) => _verified.Add((path, completed, total)),
            new PauseController(),
            (_, _) => Task.FromResult(false),
            CancellationToken.None);
    }

    private string InRoot(string relativePath) => Path.Combine(_install.Root, relativePath);

    [Fact]
    public async Task SyncDownloadsOnlyWhatDiffersAndRemovesOrphansTheIndexRecorded()
    {
        FileManifestEntry a = Serve("School/a.txt", "a"), b = Serve("School/b.txt", "b"), gone = Serve("School/gone.txt", "gone");
        GameInstaller.SyncResult first = await SyncAsync(a, b, gone);

        Assert.Equal(3, first.FilesDownloaded);
        Assert.Equal(3, LocalFileIndex.Load(AppPaths.LocalFileIndexPath).Count);
        // Verification reports the last of the three files as 3 of 3.
        Assert.Equal(("School/gone.txt", 3, 3), _verified[^1]);

        // This file is in the folder but not in the index, so it must survive.
        File.WriteAllText(InRoot("School/mine.txt"), "never recorded by the installer");
        FileManifestEntry changedB = Serve("School/b.txt", "b changed");
        _server.Requests.Clear();
        GameInstaller.SyncResult second = await SyncAsync(a, changedB);

        // Only the changed file is fetched; a is reused from disk.
        Assert.Equal(["files/School/b.txt"], _server.Requests);
        Assert.Equal("b changed", File.ReadAllText(InRoot("School/b.txt")));
        // gone.txt was recorded in the index and is absent from the new manifest, so it counts as
        // orphaned and is deleted.
        Assert.Equal(["School/gone.txt"], second.OrphanedFiles);
        Assert.False(File.Exists(InRoot("School/gone.txt")));
        Assert.True(File.Exists(InRoot("School/mine.txt")));
    }

    [Fact]
    public async Task APathOutsideTheRootThrowsBeforeAnyRequest()
    {
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            SyncAsync(Serve("School/a.txt", "a"), Serve("../escape.txt", "x")));

        Assert.Empty(_server.Requests);
    }

    [Fact]
    public void ReuseNeedsTheManifestSizeAndTakesAMatchingHashWithoutAnIndexEntry()
    {
        File.WriteAllText(InRoot("a.txt"), "abc");
        string sha = Convert.ToHexStringLower(SHA256.HashData("abc"u8));
        var noIndex = new Dictionary<string, LocalFileIndexEntry>();

        // The hash matches, so only a size check made before hashing can refuse it.
        Assert.False(GameInstaller.TryReuseExistingFile(new("a.txt", 4, sha, "a.txt"), InRoot("a.txt"), noIndex, out _));
        Assert.True(GameInstaller.TryReuseExistingFile(new("a.txt", 3, sha, "a.txt"), InRoot("a.txt"), noIndex, out var reused));
        // The reused entry takes the file's own write time, not a value from an index.
        Assert.Equal(File.GetLastWriteTimeUtc(InRoot("a.txt")), reused!.LastWriteUtc);
    }
}
