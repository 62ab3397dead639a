/*
 * Decides whether the preview meter captures the user's selected endpoint or yields to formal
 * capture, forwarding to an EndpointMediaLifecycleCoordinator. The selection and the
 * formal-ownership flag are read and written under _stateGate so the properties answer at once.
 * Every lifecycle call runs under _gate, one at a time. While formal capture owns the device,
 * selections are only recorded; ResumeAfterFormalAsync restarts the last selection.
 */
using Quasavex.Broadcaster.Core.Audio;

namespace Quasavex.Broadcaster.Core.Devices;

/// <summary>
/// Coordinates user meter selection with the formal stream. The preview queue
/// guarantees StopMedia completes before a formal start reaches the device.
/// </summary>
public sealed class PreviewCaptureCoordinator
{
    private EndpointMediaLifecycleCoordinator _previewLifecycle;
    private readonly SemaphoreSlim _gate;
    private readonly object _stateGate;
    private AudioEndpoint? _selectedEndpoint;
    private bool _formalOwnsCapture;

    public PreviewCaptureCoordinator(
        EndpointMediaLifecycleCoordinator previewLifecycle)
    {
        _previewLifecycle = previewLifecycle;
        _gate = new SemaphoreSlim(1, 1);
        _stateGate = new object();
    }

    /// <summary>Synchronously reflects the latest meter selection request.</summary>
    public bool HasSelection { get { lock (_stateGate) return _selectedEndpoint is not null; } }

    /// <summary>True while setup or an authoritative route owns capture.</summary>
    public bool FormalOwnsCapture { get { lock (_stateGate) return _formalOwnsCapture; } }

    public async Task SelectAsync(AudioEndpoint endpoint,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        // Recorded before waiting, so HasSelection updates immediately and a later SelectAsync
        // overrides this call while it waits.
        lock (_stateGate) _selectedEndpoint = endpoint;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A newer selection or formal ownership that arrived during the wait makes this call a
            // no-op.
            if (FormalOwnsCapture || !IsStillSelected(endpoint))
            {
                return;
            }
            await _previewLifecycle.RequestStartAsync(
                endpoint, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SuspendForFormalAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Set under _gate before stopping, so queued SelectAsync calls see it and skip their
            // start.
            lock (_stateGate) _formalOwnsCapture = true;
            await _previewLifecycle.RequestStopAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task ResumeAfterFormalAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            AudioEndpoint? selection;
            lock (_stateGate)
            {
                // Clearing the flag and reading the selection in one lock makes the restart use
                // the selection current at that moment; with no selection the preview stays
                // stopped.
                _formalOwnsCapture = false;
                selection = _selectedEndpoint;
            }
            if (selection is not null)
            {
                await _previewLifecycle.RequestStartAsync(
                    selection, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task ReconcileAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            AudioEndpoint? selection;
            lock (_stateGate)
            {
                // Formal ownership hides the selection so reconcile does not take the device back.
                selection = _formalOwnsCapture ? null : _selectedEndpoint;
            }
            if (selection is not null)
            {
                await _previewLifecycle.ReconcileRequestedEndpointAsync(
                    selection, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            lock (_stateGate)
            {
                // Setting ownership as well as clearing selection means later SelectAsync calls
                // record a selection but start nothing until ResumeAfterFormalAsync.
                _formalOwnsCapture = true;
                _selectedEndpoint = null;
            }
            await _previewLifecycle.RequestStopAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Matches StableId case-insensitively, like the lifecycle coordinator, and reports false
    /// whenever formal capture owns the device.
    /// </summary>
    private bool IsStillSelected(AudioEndpoint expected)
    {
        lock (_stateGate)
        {
            return !_formalOwnsCapture && string.Equals(_selectedEndpoint?.StableId,
                expected.StableId, StringComparison.OrdinalIgnoreCase);
        }
    }
}
