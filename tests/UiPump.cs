using System.Collections.Concurrent;

/// <summary>
/// Runs a test's UI work on the test's own thread: while it is installed, async continuations and
/// posts queue here, and Until runs them together with the windows' messages and timers. Mono's
/// WindowsFormsSynchronizationContext posts to the thread that first used it, which may be another
/// test's, and each new control installs it unless AutoInstall is off.
/// </summary>
sealed class UiPump : SynchronizationContext, IDisposable
{
    readonly ConcurrentQueue<(SendOrPostCallback Callback, object? State)> _posts = new();
    readonly SynchronizationContext? _previous = Current;
    readonly bool _autoInstall = WindowsFormsSynchronizationContext.AutoInstall;

    public UiPump()
    {
        WindowsFormsSynchronizationContext.AutoInstall = false;
        SetSynchronizationContext(this);
    }

    public override void Post(SendOrPostCallback d, object? state) => _posts.Enqueue((d, state));

    public bool Until(Func<bool> condition, double seconds = 8)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            Application.DoEvents();
            while (_posts.TryDequeue(out var post))
                post.Callback(post.State);
            if (condition()) return true;
            if (DateTime.UtcNow > end) return false;
            Thread.Sleep(20);
        }
    }

    public void Dispose()
    {
        WindowsFormsSynchronizationContext.AutoInstall = _autoInstall;
        SetSynchronizationContext(_previous);
    }
}
