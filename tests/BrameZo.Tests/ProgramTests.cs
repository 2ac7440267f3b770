/*
 * Runs Program.Main end to end against a local server, once for a full install followed by an
 * up-to-date run, and once with nothing served.
 */
namespace BrameZo.Tests;

public sealed class ProgramTests : IDisposable
{
    private readonly TempInstall _install = new();
    private readonly TestServer _server = new();

    public ProgramTests()
    {
        Environment.SetEnvironmentVariable("CYVEVIK_MANIFEST_BASE_URL", _server.BaseUrl);
    }

    public void Dispose()
    {
        _server.Dispose();
        _install.Dispose();
    }

    [Fact]
    public async Task MainInstallsTheGameAndInstallerBuildThenFindsNothingToDo()
    {
        var (gameSize, gameSha) = _server.Serve("v1/files/School/a.txt", "game file");
        var (_, installerSha) = _server.Serve("v1/BrameZoSetup.exe", "installer build");
        // Manifest version 5 matches the version manifest's gameManifestVersion.
        _server.Serve("v1/GameManifest.txt", $"$MANIFEST_VERSION=5\nSchool/a.txt\t{gameSize}\tSHA256:{gameSha}\tv1/files/School/a.txt\n");
        _server.Serve("v1/CyveVikVersion.json", $$"""
            {"updaterVersion":"2","updaterUrl":"{{_server.BaseUrl}}v1/BrameZoSetup.exe","updaterSha256":"{{installerSha}}",
             "gameManifestVersion":"5","gameManifestUrl":"{{_server.BaseUrl}}v1/GameManifest.txt"}
            """);
        _server.Serve("current_vault.txt", "v1");

        Assert.Equal(0, await Program.Main());
        Assert.Equal("game file", File.ReadAllText(Path.Combine(_install.Root, "School", "a.txt")));
        // The installer build is saved at the root under the file name from its URL.
        Assert.Equal("installer build", File.ReadAllText(Path.Combine(_install.Root, "BrameZoSetup.exe")));
        // The cached versions now equal the served ones, which is what lets the second run skip
        // everything.
        Assert.Equal(("2", "5"), ManifestClient.ReadCachedVersions());

        _server.Requests.Clear();
        Assert.Equal(0, await Program.Main());
        // With both versions cached and unchanged, the second run fetches only the vault and
        // version manifest, no file manifest or file.
        Assert.Equal(["current_vault.txt", "v1/CyveVikVersion.json"], _server.Requests);
    }

    [Fact]
    public async Task MainLogsAnUnreachableVaultAndFails()
    {
        // Nothing is served, so fetching the vault fails and the general catch logs the exception
        // and returns 1.
        Assert.Equal(1, await Program.Main());

        // The log line is the "Program: " prefix followed by the exception's text, which begins
        // with its type name.
        Assert.Contains("Program: System.Net.Http.HttpRequestException", File.ReadAllText(Path.Combine(Path.GetTempPath(), "BrameZo.log")));
    }
}
