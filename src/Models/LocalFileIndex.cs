/*
 * Reads and writes a tab-separated cache holding each file's path, size, last-write time and hash.
 * Load returns an empty dictionary when the file does not exist, and Save rewrites the whole file.
 */
using System.IO;

namespace BrameZo.Models;

/// <summary>
/// Minimal index of files already verified locally, so repeat runs can skip
/// rehashing them. Format per line: "relativePath\tsize\tlastWriteUtcTicks\tsha256Hex".
/// </summary>
internal sealed record LocalFileIndexEntry(
    string RelativePath, long Size, DateTime LastWriteUtc, string Sha256Hex);

internal static class LocalFileIndex
{
    public static IReadOnlyDictionary<string, LocalFileIndexEntry> Load(string path)
    {
        // Keys ignore case, so "Data/A.pak" and "data/a.pak" share one entry, and on duplicates
        // the later line wins.
        var result = new Dictionary<string, LocalFileIndexEntry>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(path)) return result;

        foreach (string line in File.ReadLines(path))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            string[] parts = line.Split('\t');
            // Lines with the wrong field count are skipped silently, but a non-numeric size or
            // time still throws.
            if (parts.Length != 4) continue;
            result[parts[0]] = new LocalFileIndexEntry(
                parts[0], long.Parse(parts[1]),
                DateTime.FromFileTimeUtc(long.Parse(parts[2])), parts[3]);
        }
        return result;
    }

    public static void Save(string path, IEnumerable<LocalFileIndexEntry> entries)
    {
        // Creates the parent directory first, so the writer can open a path whose folder does not
        // exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var writer = new StreamWriter(path, append: false);
        foreach (var entry in entries)
        {
            // Stores the time as Windows file-time ticks, which FromFileTimeUtc in Load turns back
            // into the same UTC value.
            writer.WriteLine($"{entry.RelativePath}\t{entry.Size}\t{entry.LastWriteUtc.ToFileTimeUtc()}\t{entry.Sha256Hex}");
        }
    }
}
