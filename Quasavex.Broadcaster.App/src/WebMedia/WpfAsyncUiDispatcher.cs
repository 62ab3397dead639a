/*
 * Runs delegates on the thread that owns a WPF Dispatcher: a caller already on that thread runs
 * the delegate inline, while other callers queue it at Normal priority; a null delegate or an
 * already-cancelled token is rejected first.
 */
using System.Windows.Threading;

namespace Quasavex.Broadcaster.App.WebMedia;

/// <summary>WPF 到 Core 的 UI 线程编组边界。</summary>
public sealed class WpfAsyncUiDispatcher(Dispatcher dispatcher) : IAsyncUiDispatcher
{
    private readonly Dispatcher _dispatcher =
        dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));

    public Task InvokeAsync(Func<Task> action, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(action);
        cancellationToken.ThrowIfCancellationRequested();
        if (_dispatcher.CheckAccess())
            return action();
        // Unwrap makes the returned task finish when the delegate's own task finishes, not when
        // the delegate merely returns that task.
        return _dispatcher.InvokeAsync(action, DispatcherPriority.Normal, cancellationToken).Task.Unwrap();
    }

    public Task<T> InvokeAsync<T>(Func<T> action, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(action);
        cancellationToken.ThrowIfCancellationRequested();
        if (_dispatcher.CheckAccess()) return Task.FromResult(action());
        return _dispatcher.InvokeAsync(action, DispatcherPriority.Normal, cancellationToken).Task;
    }
}
