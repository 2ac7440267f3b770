/*
 * Checks the local file index's round trip through Save and Load and its empty case.
 */
namespace BrameZo.Tests;

using BrameZo.Models;

public sealed class LocalFileIndexTests : IDisposable
{
    private readonly TempInstall _install = new();

    public void Dispose() => _install.Dispose();

    [Fact]
    public void SavedEntriesLoadBackExactlyAndBadLinesAreSkipped()
    {
        // A tick count with digits below one second makes any lossy time format fail the equality.
        var entry = new LocalFileIndexEntry("School/a.txt", 3, new DateTime(638_000_000_000_000_123, DateTimeKind.Utc), "ab12");
        LocalFileIndex.Save(AppPaths.LocalFileIndexPath, [entry]);
        // A line with the wrong number of fields and a blank line, both expected to be ignored on
        // load.
        File.AppendAllText(AppPaths.LocalFileIndexPath, "not\tan entry\n\n");

        Assert.Equal([entry], LocalFileIndex.Load(AppPaths.LocalFileIndexPath).Values);
    }

    [Fact]
    public void AMissingIndexIsEmpty()
    {
        // Nothing has been saved, so the index file doesn't exist.
        Assert.Empty(LocalFileIndex.Load(AppPaths.LocalFileIndexPath));
    }
}
