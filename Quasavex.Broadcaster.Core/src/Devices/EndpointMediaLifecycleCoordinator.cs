/*
 * Serializes start, switch, reconcile and stop requests against one IEndpointMediaLifecycle, using
 * a versioned intent record plus a one-slot semaphore. Start and stop requests first publish a new
 * MediaIntent under _intentGate and only then wait for the semaphore. Once inside, a request acts
 * only if its intent is still the latest, so a later request supersedes earlier queued ones, which
 * return IgnoredSuperseded. Intent is rechecked after every awaited Stop or Start, and media
 * started for a superseded intent is stopped again.
 */
using Quasavex.Broadcaster.Core.Audio;

namespace Quasavex.Broadcaster.Core.Devices;

/// <summary>
/// Serializes endpoint-media lifecycle mutations without exposing queue
/// completion to callers. A requested operation can replace queued stop/start
/// commands while the worker owns <see cref="_lifecycleGate"/>.
/// </summary>
public sealed class EndpointMediaLifecycleCoordinator
{
    private readonly IEndpointMediaLifecycle _lifecycle;
    private readonly SemaphoreSlim _lifecycleGate;
    private readonly object _intentGate;
    /// <summary>
    /// Replaced as a whole, never mutated, and compared by reference, so two intents with equal
    /// values still count as different.
    /// </summary>
    private MediaIntent _latestIntent;
    /// <summary>
    /// Guarded by _intentGate; checked arithmetic makes overflow throw instead of wrapping.
    /// </summary>
    private long _intentVersion;
    private AudioEndpoint? _requestedEndpoint;
    /// <summary>
    /// Set when a Start is issued or confirmed and cleared only after a completed Stop, so a Start
    /// that threw still gets stopped by a later request.
    /// </summary>
    private bool _lifecycleMayNeedStop;

    public EndpointMediaLifecycleCoordinator(IEndpointMediaLifecycle lifecycle)
    {
        _lifecycle = lifecycle ?? throw new ArgumentNullException(
            nameof(lifecycle));
        _lifecycleGate = new SemaphoreSlim(1, 1);
        _intentGate = new object();
        // Version 0 with no run request, so RunRequested reads false until the first publish.
        _latestIntent = new MediaIntent(0, false, null);
    }

    public bool RunRequested => ReadLatestIntent().RunRequested;

    /// <summary>
    /// The flag is published immediately. The returned task waits only for the
    /// caller's own worker turn, not unrelated queued work.
    /// </summary>
    public async Task<EndpointLifecycleResult> RequestStartAsync(
        AudioEndpoint endpoint, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        // Cancellation is honored only before publishing; afterwards the gate wait and the start
        // ignore the caller token, so a published intent is either acted on or superseded.
        cancellationToken.ThrowIfCancellationRequested();
        // Publishing before waiting lets this request supersede any earlier one still queued on
        // the gate.
        MediaIntent intent = PublishIntent(true, endpoint);
        await _lifecycleGate.WaitAsync(CancellationToken.None)
            .ConfigureAwait(false);
        try
        {
            if (!IsCurrentIntent(intent))
            {
                return IgnoredResult(endpoint);
            }
            return await EnsureRunningUnderGateAsync(
                endpoint, CancellationToken.None, intent)
                .ConfigureAwait(false);
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Publishes no intent and honors the token for the gate wait; it re-applies the latest intent,
    /// but starts the endpoint passed in rather than the one stored in that intent.
    /// </summary>
    public async Task<EndpointLifecycleResult> ReconcileRequestedEndpointAsync(
        AudioEndpoint endpoint, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            MediaIntent intent = ReadLatestIntent();
            // A pending or completed stop wins; reconcile does not start media when no run is
            // requested.
            if (!intent.RunRequested)
            {
                return new EndpointLifecycleResult(
                    EndpointLifecycleOutcome.IgnoredNotRequested,
                    endpoint.StableId);
            }
            return await EnsureRunningUnderGateAsync(
                endpoint, cancellationToken, intent)
                .ConfigureAwait(false);
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    public async Task<EndpointLifecycleResult> RequestStopAsync(
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A stop intent makes any start still queued behind the gate return IgnoredSuperseded.
        MediaIntent intent = PublishIntent(false, null);
        await _lifecycleGate.WaitAsync(CancellationToken.None)
            .ConfigureAwait(false);
        try
        {
            if (!IsCurrentIntent(intent))
            {
                return IgnoredResult(null);
            }
            // Cleared first so the check below depends only on the flag and live lifecycle state.
            _requestedEndpoint = null;
            if (!LifecycleMayNeedStop())
            {
                return new EndpointLifecycleResult(
                    EndpointLifecycleOutcome.AlreadyStopped);
            }
            // Stop runs without a token; if it throws, the flag stays set and a later request
            // retries the stop.
            await _lifecycle.StopAsync(CancellationToken.None)
                .ConfigureAwait(false);
            _lifecycleMayNeedStop = false;
            return new EndpointLifecycleResult(
                EndpointLifecycleOutcome.Stopped);
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Must run while holding _lifecycleGate. It returns AlreadyRunning when the lifecycle already
    /// runs this endpoint (StableId compared case-insensitively). Otherwise it stops any prior
    /// lifecycle, then starts the endpoint, rechecking intent after each await.
    /// </summary>
    private async Task<EndpointLifecycleResult> EnsureRunningUnderGateAsync(
        AudioEndpoint endpoint,
        CancellationToken cancellationToken,
        MediaIntent operationIntent)
    {
        if (!IsCurrentRunningIntent(operationIntent))
        {
            return IgnoredResult(endpoint);
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Never forward the caller's token into Stop, or into a Start that
        // follows a Stop. A Stop that is canceled after Core has committed its
        // run-loop disposal must not suppress the following restart.
        string? activeEndpointId = _lifecycle.ActiveEndpointId;
        if (_lifecycle.IsRunning && string.Equals(
            activeEndpointId, endpoint.StableId, StringComparison.OrdinalIgnoreCase))
        {
            // Publishing does not take the semaphore, so intent can change at any time and is
            // checked again right before state is recorded.
            if (!IsCurrentRunningIntent(operationIntent))
            {
                return IgnoredResult(endpoint);
            }
            _requestedEndpoint = endpoint;
            _lifecycleMayNeedStop = true;
            return new EndpointLifecycleResult(
                EndpointLifecycleOutcome.AlreadyRunning, endpoint.StableId);
        }

        // Captured before any stop so the outcome and a rollback can refer to the pre-switch
        // state.
        bool wasRunning = _lifecycle.IsRunning;
        bool hadPriorLifecycle = LifecycleMayNeedStop();
        AudioEndpoint? previousRequestedEndpoint = _requestedEndpoint;
        if (hadPriorLifecycle)
        {
            await _lifecycle.StopAsync(CancellationToken.None)
                .ConfigureAwait(false);
            _lifecycleMayNeedStop = false;
            if (!IsCurrentRunningIntent(operationIntent))
            {
                _requestedEndpoint = null;
                return IgnoredResult(endpoint);
            }
            // If the caller canceled during the stop, the previous endpoint is restarted rather
            // than leaving media off, and the cancellation is rethrown only after a successful
            // restore.
            if (cancellationToken.IsCancellationRequested)
            {
                if (!await RestoreAfterCanceledSwitchAsync(
                    previousRequestedEndpoint, operationIntent)
                    .ConfigureAwait(false))
                {
                    return IgnoredResult(endpoint);
                }
                cancellationToken
                    .ThrowIfCancellationRequested();
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
        // With no prior lifecycle a fresh start can still be canceled by the caller; after a stop
        // the start uses None, as the note above requires.
        CancellationToken startToken = hadPriorLifecycle
            ? CancellationToken.None
            : cancellationToken;
        if (!TryBeginStart(operationIntent, endpoint, startToken,
            out Task startTask))
        {
            return IgnoredResult(endpoint);
        }
        await startTask.ConfigureAwait(false);
        // A stop or new start published during StartAsync wins, and the just-started media is
        // stopped so it does not outlive its intent.
        if (!IsCurrentRunningIntent(operationIntent))
        {
            await StopSupersededLifecycleAsync().ConfigureAwait(false);
            return IgnoredResult(endpoint);
        }

        // Switched means the lifecycle was running on another endpoint; Recovered means only
        // stale state had to be stopped.
        EndpointLifecycleOutcome outcome = wasRunning
            ? EndpointLifecycleOutcome.Switched
            : hadPriorLifecycle
            ? EndpointLifecycleOutcome.Recovered
            : EndpointLifecycleOutcome.Started;
        // Example: running on A and requesting B gives Switched; a leftover flag with nothing
        // running gives Recovered; a clean state gives Started.
        return new EndpointLifecycleResult(outcome, endpoint.StableId);
    }

    /// <summary>
    /// Returns true only when the previous endpoint was restarted and the intent is still current;
    /// false tells the caller to report IgnoredSuperseded.
    /// </summary>
    private async Task<bool> RestoreAfterCanceledSwitchAsync(
        AudioEndpoint? previousRequestedEndpoint,
        MediaIntent operationIntent)
    {
        // No earlier endpoint to return to, so the run intent is withdrawn if still latest and
        // RunRequested reads false after the canceled switch.
        if (previousRequestedEndpoint is null)
        {
            ClearIntentIfCurrent(operationIntent);
            _requestedEndpoint = null;
            return false;
        }
        // Reuses the same intent, so a request published meanwhile makes this return false without
        // starting anything.
        if (!TryBeginStart(operationIntent, previousRequestedEndpoint,
            CancellationToken.None, out Task restoreTask))
        {
            return false;
        }
        try
        {
            await restoreTask.ConfigureAwait(false);
        }
        catch
        {
            // A failed restore leaves nothing requested, so reconcile will not retry it, and the
            // start exception propagates.
            ClearIntentIfCurrent(operationIntent);
            _requestedEndpoint = null;
            throw;
        }
        if (!IsCurrentRunningIntent(operationIntent))
        {
            await StopSupersededLifecycleAsync().ConfigureAwait(false);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Incrementing and publishing under one lock keeps versions strictly ordered; Volatile.Write
    /// makes the new reference visible to the lock-free readers.
    /// </summary>
    private MediaIntent PublishIntent(bool runRequested,
        AudioEndpoint? endpoint)
    {
        lock (_intentGate)
        {
            long version = checked(_intentVersion + 1);
            _intentVersion = version;
            var intent = new MediaIntent(version, runRequested, endpoint);
            Volatile.Write(ref _latestIntent, intent);
            return intent;
        }
    }

    /// <summary>
    /// Replaces the intent with a not-running one only when no newer request has been published, so
    /// a later start is not erased.
    /// </summary>
    private void ClearIntentIfCurrent(MediaIntent expected)
    {
        lock (_intentGate)
        {
            if (!ReferenceEquals(_latestIntent, expected))
            {
                return;
            }
            long version = checked(_intentVersion + 1);
            _intentVersion = version;
            Volatile.Write(ref _latestIntent,
                new MediaIntent(version, false, null));
        }
    }

    /// <summary>
    /// Publish-and-capture is atomic with intent assignment. This rejects a
    /// caller that arrived after its operation was superseded while it waited
    /// for <see cref="_lifecycleGate"/>.
    /// </summary>
    private bool TryBeginStart(
        MediaIntent expectedIntent,
        AudioEndpoint endpoint,
        CancellationToken cancellationToken,
        out Task startTask)
    {
        lock (_intentGate)
        {
            // Runs under the same lock as PublishIntent, so no publish can land between this check
            // and the StartAsync call.
            if (!ReferenceEquals(_latestIntent, expectedIntent)
                || !expectedIntent.RunRequested)
            {
                startTask = Task.CompletedTask;
                return false;
            }
            _requestedEndpoint = endpoint;
            _lifecycleMayNeedStop = true;
            // StartAsync is invoked inside the lock, so its synchronous part runs while
            // _intentGate is held; only the returned task is awaited outside.
            startTask = _lifecycle.StartAsync(endpoint, cancellationToken);
            return true;
        }
    }

    /// <summary>
    /// Stops without a token and clears what is remembered, used after a start finished under an
    /// intent that was superseded.
    /// </summary>
    private async Task StopSupersededLifecycleAsync()
    {
        await _lifecycle.StopAsync(CancellationToken.None)
            .ConfigureAwait(false);
        _lifecycleMayNeedStop = false;
        _requestedEndpoint = null;
    }

    private MediaIntent ReadLatestIntent() =>
        Volatile.Read(ref _latestIntent);

    private bool IsCurrentIntent(MediaIntent expected) =>
        ReferenceEquals(ReadLatestIntent(), expected);

    private bool IsCurrentRunningIntent(MediaIntent expected) =>
        expected.RunRequested && IsCurrentIntent(expected);

    /// <summary>
    /// Reports the endpoint of the winning intent, falling back to the caller's endpoint when the
    /// winner is a stop with no endpoint.
    /// </summary>
    private EndpointLifecycleResult IgnoredResult(AudioEndpoint? fallbackEndpoint)
    {
        MediaIntent intent = ReadLatestIntent();
        return new EndpointLifecycleResult(
            EndpointLifecycleOutcome.IgnoredSuperseded,
            intent.Endpoint?.StableId ?? fallbackEndpoint?.StableId);
    }

    /// <summary>
    /// Any of the flag, live running state, a non-blank active endpoint id or a remembered request
    /// means Stop should be called.
    /// </summary>
    private bool LifecycleMayNeedStop() =>
        _lifecycleMayNeedStop || _lifecycle.IsRunning
        || !string.IsNullOrWhiteSpace(_lifecycle.ActiveEndpointId)
        || _requestedEndpoint is not null;

    /// <summary>
    /// Version makes successive intents distinct but is not read in this class; currency is decided
    /// by reference identity.
    /// </summary>
    private sealed record MediaIntent(
        long Version,
        bool RunRequested,
        AudioEndpoint? Endpoint);
}
