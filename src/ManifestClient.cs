/*
 * Builds request URLs by appending fixed file names to BaseUrl and fetches them through the
 * HttpClient passed to the constructor. The trimmed vault name from the selector file becomes a
 * path segment in the version manifest URL. The game manifest text is handed to
 * FileManifest.Parse. The class also keeps two plain-text version files under AppPaths.VersionDir,
 * which callers can read back later.
 */
namespace BrameZo;

using BrameZo.Models;
using System.IO;
using System.Net.Http;
using System.Text.Json;

// Fetches the three network pieces the install flow needs, in order:
// 1. current_vault.txt -> which vault root to read everything else from
// 2. <vault>/CyveVikVersion.json -> the version manifest
// 3. the resolved game manifest -> every entry to reconcile against
internal sealed class ManifestClient
{
    private const string DefaultBaseUrl = "https://downloader.example/cyvevik/";
    private const string VaultSelectorFileName = "current_vault.txt";
    private const string VersionManifestFileName = "CyveVikVersion.json";

    private readonly HttpClient _http;

    public ManifestClient(HttpClient http)
    {
        _http = http;
    }

    // Normally DefaultBaseUrl; CYVEVIK_MANIFEST_BASE_URL overrides it. Always ends in "/".
    public static string BaseUrl
    {
        // Read on every access, so a change to the environment variable takes effect on the next
        // URL built.
        get
        {
            string? overrideUrl = Environment.GetEnvironmentVariable("CYVEVIK_MANIFEST_BASE_URL");
            if (string.IsNullOrEmpty(overrideUrl))
            {
                return DefaultBaseUrl;
            }

            // An override ending in "x" becomes "x/", while one already ending in "/" is kept
            // unchanged.
            return overrideUrl.EndsWith('/') ? overrideUrl : overrideUrl + '/';
        }
    }

    public async Task<string> FetchCurrentVaultAsync(CancellationToken ct)
    {
        string url = BaseUrl + VaultSelectorFileName;
        string raw = await _http.GetStringAsync(url, ct);
        // Tolerate a stray trailing newline/whitespace in the selector file.
        return raw.Trim();
    }

    public async Task<VersionManifest> FetchVersionManifestAsync(string vault, CancellationToken ct)
    {
        // A vault of "v2" yields BaseUrl + "v2/CyveVikVersion.json".
        string url = BaseUrl + vault + "/" + VersionManifestFileName;
        await using Stream stream = await _http.GetStreamAsync(url, ct);
        // A JSON body of literal null deserializes to null and becomes an
        // InvalidOperationException naming the URL.
        return await JsonSerializer.DeserializeAsync<VersionManifest>(stream, cancellationToken: ct)
            ?? throw new InvalidOperationException($"Failed to parse {url}");
    }

    // gameManifestUrl is a full URL, fetched as-is.
    public async Task<FileManifest> FetchFileManifestAsync(string gameManifestUrl, CancellationToken ct)
    {
        string raw = await _http.GetStringAsync(gameManifestUrl, ct);
        return FileManifest.Parse(raw);
    }

    /// <summary>
    /// Either item is null when its file does not exist yet.
    /// </summary>
    public static (string? installerVersion, string? gameManifestVersion) ReadCachedVersions()
    {
        return (ReadCachedVersionFile("InstallerVersion.txt"), ReadCachedVersionFile("GameManifestVersion.txt"));
    }

    public static void WriteCachedInstallerVersion(string version)
    {
        // CreateDirectory does nothing if the folder already exists; WriteAllText replaces any
        // earlier version.
        Directory.CreateDirectory(AppPaths.VersionDir);
        File.WriteAllText(Path.Combine(AppPaths.VersionDir, "InstallerVersion.txt"), version);
    }

    public static void WriteCachedGameManifestVersion(string version)
    {
        Directory.CreateDirectory(AppPaths.VersionDir);
        File.WriteAllText(Path.Combine(AppPaths.VersionDir, "GameManifestVersion.txt"), version);
    }

    internal static string? ReadCachedVersionFile(string name)
    {
        string path = Path.Combine(AppPaths.VersionDir, name);
        if (!File.Exists(path))
        {
            return null;
        }

        // Trimmed so surrounding whitespace or a newline in the file is dropped.
        return File.ReadAllText(path).Trim();
    }
}
