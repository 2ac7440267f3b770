/*
 * Serves vault, version and file manifests over local HTTP and checks how ManifestClient reads
 * them and refuses an incomplete version manifest.
 */
namespace BrameZo.Tests;

using BrameZo.Models;
using System.Text.Json;

public sealed class ManifestClientTests : IDisposable
{
    private readonly TempInstall _install = new();
    private readonly TestServer _server = new();
    private readonly HttpClient _http = new();
    private readonly ManifestClient _client;

    public ManifestClientTests()
    {
        // Without its trailing slash, which BaseUrl must add back.
        Environment.SetEnvironmentVariable("CYVEVIK_MANIFEST_BASE_URL", _server.BaseUrl.TrimEnd('/'));
        _client = new ManifestClient(_http);
    }

    public void Dispose()
    {
        _http.Dispose();
        _server.Dispose();
        _install.Dispose();
    }

    [Fact]
    public async Task ReadsTheVaultItsVersionManifestAndTheFileManifest()
    {
        // The padding and newline must be trimmed off, leaving "v7" as the vault name.
        _server.Serve("current_vault.txt", " v7\n");
        // The version manifest sits under the vault's folder.
        _server.Serve("v7/CyveVikVersion.json",
            """{"updaterVersion":"2","updaterUrl":"u","updaterSha256":"s","gameManifestVersion":"3","gameManifestUrl":"m"}""");
        _server.Serve("v7/m.txt", "$MANIFEST_VERSION=3\nSchool/a.txt\t1\tSHA256:ab\tv7/a.txt\n");

        string vault = await _client.FetchCurrentVaultAsync(CancellationToken.None);
        VersionManifest versions = await _client.FetchVersionManifestAsync(vault, CancellationToken.None);
        // The file manifest is fetched by its full URL, not relative to the vault.
        FileManifest files = await _client.FetchFileManifestAsync(_server.BaseUrl + "v7/m.txt", CancellationToken.None);

        Assert.Equal("v7", vault);
        Assert.Equal(("2", "u", "s", "3", "m"), (versions.InstallerVersion, versions.InstallerUrl,
            versions.InstallerSha256, versions.GameManifestVersion, versions.GameManifestUrl));
        Assert.Equal("3", files.Version);
        Assert.Single(files.Entries);
    }

    [Fact]
    public async Task AVersionManifestMissingAKeyThrows()
    {
        _server.Serve("v7/CyveVikVersion.json",
            """{"updaterVersion":"2","updaterUrl":"u","updaterSha256":"s","gameManifestVersion":"3"}""");

        // A missing key fails deserialization rather than leaving the property null.
        await Assert.ThrowsAsync<JsonException>(() => _client.FetchVersionManifestAsync("v7", CancellationToken.None));
    }
}
