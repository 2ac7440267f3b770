namespace BrameZo;

using System.Threading.Tasks;

// A TaskCompletionSource-backed gate rather than polling: paused workers park on a Task with no CPU
// cost, and resuming completes that same Task so every parked worker continues at once. _gate is
// read and written from several threads, so it's volatile.
public sealed class PauseController
{
    private volatile TaskCompletionSource<bool>? _gate;

    public bool IsPaused => _gate is not null;

    public void SetPaused(bool paused)
    {
        if (paused)
        {
            // ??= keeps an existing gate, so pausing twice doesn't strand workers waiting on an
            // earlier Task.
            _gate ??= new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        else
        {
            TaskCompletionSource<bool>? previous = _gate;
            // Cleared before completing, so a worker woken by the result that checks again sees
            // not paused.
            _gate = null;
            // RunContinuationsAsynchronously on the gate itself keeps parked workers' continuations
            // from running synchronously inside this TrySetResult call.
            previous?.TrySetResult(true);
        }
    }

    public void Toggle() => SetPaused(!IsPaused);

    public Task WaitIfPausedAsync()
    {
        TaskCompletionSource<bool>? gate = _gate;
        // The gate is read once into a local so a concurrent resume can't null it between the
        // check and the use.
        return gate is null ? Task.CompletedTask : gate.Task;
    }
}
