namespace BrameZo.Tests;

// Points the registration (under XDG_DATA_HOME) at a temporary folder and registers an empty install
// root inside it, so a test touches nothing outside its own folder.
internal sealed class TempInstall : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("BrameZoTests").FullName;
    public string Root { get; }

    public TempInstall()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Dir, "data"));
        Root = Directory.CreateDirectory(Path.Combine(Dir, "CyveVik")).FullName;
        AppPaths.WriteRegisteredInstallPath(Root);
    }

    public void Dispose() => Directory.Delete(Dir, recursive: true);
}
