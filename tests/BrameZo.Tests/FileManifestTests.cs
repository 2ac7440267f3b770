/*
 * Checks FileManifest.Parse on tolerated formatting and on lines it must refuse.
 */
namespace BrameZo.Tests;

using BrameZo.Models;

public sealed class FileManifestTests
{
    [Fact]
    public void ParsesCrlfTextWithBlankLinesAndTheLaterVersionWins()
    {
        FileManifest manifest = FileManifest.Parse(
            "$MANIFEST_VERSION=1\r\n$NUM_ENTRIES=9\r\n\r\nSchool/a.txt\t3\tSHA256:AB12\tv/a.txt\r\n\r\n$MANIFEST_VERSION = 2\r\n");

        Assert.Equal("2", manifest.Version);
        // The hash prefix is dropped and the hex is lowercased.
        Assert.Equal<FileManifestEntry>([new("School/a.txt", 3, "ab12", "v/a.txt")], manifest.Entries);
    }

    [Theory]
    [InlineData("$MANIFEST_VERSION=1\nSchool/a.txt\t3\tSHA256:ab\n")]
    [InlineData("$MANIFEST_VERSION=1\nSchool/a.txt\t3\tMD5:ab\tv/a.txt\n")]
    [InlineData("School/a.txt\t3\tSHA256:ab\tv/a.txt\n")]
    public void RefusesAWrongFieldCountHashPrefixOrMissingVersion(string text)
    {
        Assert.Throws<FormatException>(() => FileManifest.Parse(text));
    }
}
