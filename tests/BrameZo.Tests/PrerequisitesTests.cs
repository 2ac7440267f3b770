namespace BrameZo.Tests;

using System.Runtime.Versioning;

// The stand-in installer is a shell script.
[UnsupportedOSPlatform("windows")]
public sealed class PrerequisitesTests : IDisposable
{
    private readonly TempInstall _install = new();

    public void Dispose() => _install.Dispose();

    private string RunLog => Path.Combine(_install.Dir, "runs.txt");

    // A stand-in installer at the path Prerequisites looks for, recording each run's arguments.
    private void WriteInstaller(int exitCode)
    {
        string path = Path.Combine(AppPaths.SchoolDir, "Engine", "Extras", "Redist", "en-us", "UEPrereqSetup_x64.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, $"#!/bin/sh\necho \"$@\" >> '{RunLog}'\nexit {exitCode}\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    [Fact]
    public void RunsAChangedInstallerOnceAndRecordsIt()
    {
        WriteInstaller(0);
        var status = new List<string>();

        Prerequisites.RunIfNeeded(status.Add);
        Prerequisites.RunIfNeeded(status.Add);

        Assert.Equal(["/quiet /norestart"], File.ReadAllLines(RunLog));
        Assert.Equal([Strings.InstallingPrerequisites], status);
        Assert.True(File.Exists(AppPaths.PrereqMarkerPath));
    }

    // A process here exits with 8 bits, so the 3010 that also counts as success can't be tried.
    [Fact]
    public void AFailedInstallerWritesNoMarker()
    {
        WriteInstaller(1);

        Prerequisites.RunIfNeeded(_ => { });

        Assert.False(File.Exists(AppPaths.PrereqMarkerPath));
    }
}
