namespace BrameZo;

using System.IO;

// Every path under the install root hangs off the registered location, which is kept in a text file
// under the user's local application data rather than the registry, so the same code works on every
// platform.
internal static class AppPaths
{
    // DoNotVerify: by default a folder that doesn't exist yet comes back as "", which would put the
    // file under the working directory.
    private static string RegistrationPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "BrameZo", "InstallPath.txt");

    // Read on every use, because ReselectLocation registers a new root while the program runs.
    public static string Root =>
        ReadRegisteredInstallPath() ?? throw new InvalidOperationException("No install location is registered.");

    public static string VersionDir => Path.Combine(Root, "Version");

    public static string LocalFileIndexPath => Path.Combine(VersionDir, "LocalFileIndex.txt");

    public static string PrereqMarkerPath => Path.Combine(VersionDir, "PrereqHash.txt");

    // The game's own folder inside the install root; the manifest delivers the engine's files here.
    public static string SchoolDir => Path.Combine(Root, "School");

    public static string? ReadRegisteredInstallPath()
    {
        if (!File.Exists(RegistrationPath))
        {
            return null;
        }

        // Trimmed so a trailing newline left by hand-editing doesn't become part of the path.
        return File.ReadAllText(RegistrationPath).Trim();
    }

    public static void WriteRegisteredInstallPath(string root)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(RegistrationPath)!);
        File.WriteAllText(RegistrationPath, root);
    }

    public static bool RootExists()
    {
        string? root = ReadRegisteredInstallPath();
        return root is not null && Directory.Exists(root);
    }
}
