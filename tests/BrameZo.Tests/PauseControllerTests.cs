/*
 * Checks that the pause gate tolerates a repeated pause and releases every waiter.
 */
namespace BrameZo.Tests;

public sealed class PauseControllerTests
{
    [Fact]
    public async Task PausingTwiceKeepsOneGateThatResumingReleasesForEveryWaiter()
    {
        var pause = new PauseController();
        pause.SetPaused(true);
        Task first = pause.WaitIfPausedAsync();
        pause.SetPaused(true);
        Task second = pause.WaitIfPausedAsync();
        Assert.False(first.IsCompleted);

        pause.SetPaused(false);

        // The timeout turns a waiter that is never released into a failure instead of a hang.
        await Task.WhenAll(first, second).WaitAsync(TimeSpan.FromSeconds(5));
        Assert.False(pause.IsPaused);
    }
}
