/*
 * Turns manifest text into a version string and an ordered entry list. Lines are trimmed and blank
 * ones dropped, then header lines are recognised by prefix. Every other line must have four
 * tab-separated fields, and its hash field must carry a SHA256 prefix. Any malformed line, or a
 * missing version header, raises FormatException.
 */
namespace BrameZo.Models;

/// <summary>
/// One row from the file manifest (tab-separated).
/// </summary>
internal sealed record FileManifestEntry(
    string RelativePath, long Size, string Sha256Hex, string RelativeUrl);

/// <summary>
/// Parses the manifest text into an ordered list of entries plus the
/// $MANIFEST_VERSION string.
/// </summary>
internal sealed class FileManifest
{
    public required string Version { get; init; }
    public required IReadOnlyList<FileManifestEntry> Entries { get; init; }

    public static FileManifest Parse(string text)
    {
        // TrimEntries also strips the trailing '\r' of CRLF text, so Windows line endings parse
        // the same as '\n' ones.
        string[] lines = text.Split('\n',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        string? version = null;
        var entries = new List<FileManifestEntry>();

        foreach (string line in lines)
        {
            // Only the text after the first '=' is kept and trimmed, and a later version line
            // overwrites an earlier one.
            if (line.StartsWith("$MANIFEST_VERSION", StringComparison.Ordinal))
            {
                version = line.Split('=', 2, StringSplitOptions.None)[1].Trim();
                continue;
            }
            if (line.StartsWith("$NUM_ENTRIES", StringComparison.Ordinal))
                continue;

            // For example, "a/b.pak\t1024\tSHA256:AB12\tfiles/b.pak" gives path a/b.pak, size
            // 1024, hash "ab12" and URL files/b.pak.
            string[] parts = line.Split('\t', StringSplitOptions.None);
            if (parts.Length != 4)
                throw new FormatException(
                    "Malformed manifest line (expected 4 tab-separated fields): " + line);

            string hashField = parts[2];
            const string prefix = "SHA256:";
            // The prefix is matched in any case, and the hex after it is stored in lowercase
            // whatever case it arrived in.
            if (!hashField.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new FormatException("Malformed hash field (expected 'SHA256:<hex>'): " + hashField);

            entries.Add(new FileManifestEntry(
                RelativePath: parts[0],
                Size: long.Parse(parts[1]),
                Sha256Hex: hashField[prefix.Length..].ToLowerInvariant(),
                RelativeUrl: parts[3]));
        }

        // An empty entry list is accepted; only the version header is mandatory.
        if (version is null)
            throw new FormatException("Manifest is missing $MANIFEST_VERSION header");

        return new FileManifest { Version = version, Entries = entries };
    }
}
