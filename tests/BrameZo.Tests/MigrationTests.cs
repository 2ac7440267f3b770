/*
 * Checks that an install root already registered and present is kept.
 */
namespace BrameZo.Tests;

public sealed class MigrationTests : IDisposable
{
    private readonly TempInstall _install = new();

    public void Dispose() => _install.Dispose();

    [Fact]
    public void AnExistingRegisteredRootIsKeptWithoutLookingForADrive()
    {
        var status = new List<string>();

        Assert.Equal(new Migration.Result(true, null), Migration.EnsureInstallLocationChosen(status.Add));
        // No status line at all, so no search for a drive took place.
        Assert.Empty(status);
        Assert.Equal(_install.Root, AppPaths.Root);
    }
}
