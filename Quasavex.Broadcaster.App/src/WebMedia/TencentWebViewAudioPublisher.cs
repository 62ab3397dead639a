using System.Runtime.ExceptionServices;
using Quasavex.Broadcaster.Core.Abstractions;
using Quasavex.Broadcaster.Core.Audio;
using Quasavex.Broadcaster.Core.Protocol;
using Quasavex.Broadcaster.Core.Security;

namespace Quasavex.Broadcaster.App.WebMedia;

/// <summary>
/// Publishes microphone audio through the browser bridge host; every host call is marshalled to the
/// UI thread through the dispatcher, and bridge events are accepted only for the current session
/// generation.
/// </summary>
public sealed class TencentWebViewAudioPublisher : IAudioPublisher
{
    private readonly ITencentAudioBridgeHost _host;
    private readonly IAsyncUiDispatcher _dispatcher;
    private readonly Func<TencentBrowserMicrophone?> _selectedMicrophone;
    private readonly object _stateGate = new();
    /// <summary>
    /// Serialises start, refresh, switch and stop so that only one host call sequence runs at a
    /// time; _stateGate only guards the fields and is never held across an await.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);
    private PublisherState _state = PublisherState.Idle;
    /// <summary>
    /// Zero means no active session; a session generation is always at least 1.
    /// </summary>
    private long _activeGeneration;
    private SensitiveUrl? _latestSignedUrl;
    private DateTimeOffset? _latestUrlExpiry;
    private string? _activeBrowserDeviceId;
    private TencentBrowserMicrophone? _requestedMicrophone;
    private int _disposed;

    public TencentWebViewAudioPublisher(ITencentAudioBridgeHost host, IAsyncUiDispatcher dispatcher,
        Func<TencentBrowserMicrophone?> selectedMicrophone)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _selectedMicrophone = selectedMicrophone ?? throw new ArgumentNullException(nameof(selectedMicrophone));
        _host.StatusChanged += HostOnStatusChanged;
        _host.Faulted += HostOnFaulted;
    }

    public PublisherTransportKind TransportKind => PublisherTransportKind.TencentCloudCssWebRtc;
    public PublisherState State
    {
        get { lock (_stateGate) return _state; }
    }

    internal string? ActiveBrowserDeviceId
    {
        get { lock (_stateGate) return _activeBrowserDeviceId; }
    }

    internal void RequestMicrophone(TencentBrowserMicrophone microphone)
    {
        ArgumentNullException.ThrowIfNull(microphone);
        if (string.IsNullOrWhiteSpace(microphone.DeviceId))
            throw new ArgumentException("A concrete browser microphone device ID is required.", nameof(microphone));
        lock (_stateGate)
        {
            ObjectDisposedException.ThrowIf(_disposed != 0, this);
            _requestedMicrophone = microphone;
        }
    }
    public event EventHandler<PublisherStateChangedEventArgs>? StateChanged;
    public event EventHandler<PublisherFaultEventArgs>? Faulted;

    public void Dispose()
    {
        // Interlocked exchange makes a second Dispose a no-op, so the gate is disposed only once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _host.StatusChanged -= HostOnStatusChanged;
        _host.Faulted -= HostOnFaulted;
        _lifecycleGate.Dispose();
    }

    public async Task StartAsync(PublishSession session, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(session.SignedPushUrl);
        // The expiry must be in UTC (zero offset) and still in the future; a generation below 1
        // would collide with the "no session" value of zero.
        if (session.LocalSessionGeneration < 1 || session.UrlExpiresAt.Offset != TimeSpan.Zero ||
            session.UrlExpiresAt <= DateTimeOffset.UtcNow)
        {
            throw new InvalidOperationException("CLIENT_PUSH_CREDENTIAL_INVALID");
        }
        await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var publisherInputId = session.PublisherInputId;
            if (string.IsNullOrWhiteSpace(publisherInputId))
            {
                TencentBrowserMicrophone? publisherMicrophone;
                // A microphone requested through RequestMicrophone takes precedence; the UI
                // selection is read only when nothing was requested.
                lock (_stateGate) publisherMicrophone = _requestedMicrophone;
                publisherInputId =
                    (publisherMicrophone ?? await _dispatcher.InvokeAsync(_selectedMicrophone, cancellationToken).ConfigureAwait(false))?
                        .DeviceId;
            }
            if (string.IsNullOrWhiteSpace(publisherInputId))
                throw new InvalidOperationException("BROWSER_MICROPHONE_SELECTION_REQUIRED");
            lock (_stateGate)
            {
                // Calling start again with the same generation is allowed and overwrites the
                // credential; a different generation is rejected while one is active.
                if (_activeGeneration != 0 && _activeGeneration != session.LocalSessionGeneration)
                    throw new InvalidOperationException("PUBLISHER_SESSION_ALREADY_ACTIVE");
                _activeGeneration = session.LocalSessionGeneration;
                _latestSignedUrl = session.SignedPushUrl;
                _latestUrlExpiry = session.UrlExpiresAt;
            }
            Transition(PublisherState.Connecting, session.LocalSessionGeneration);
            try
            {
                await _dispatcher.InvokeAsync(() => _host.StartMicrophoneAsync(
                    publisherInputId, new SignedPushCredential(session.SignedPushUrl, session.UrlExpiresAt),
                    session.LocalSessionGeneration, cancellationToken), cancellationToken).ConfigureAwait(false);
                // The device ID is recorded only if no stop or fault cleared or replaced the
                // generation during the awaited start.
                lock (_stateGate)
                    if (_activeGeneration == session.LocalSessionGeneration)
                        _activeBrowserDeviceId = publisherInputId;
            }
            catch (Exception ex)
            {
                // The host is stopped before the session is cleared, so the stop still carries the
                // failing generation; the original exception is rethrown with its stack trace
                // intact.
                await StopHostSafelyAsync(session.LocalSessionGeneration).ConfigureAwait(false);
                ClearSensitiveSession(session.LocalSessionGeneration);
                Transition(PublisherState.Faulted, session.LocalSessionGeneration);
                ExceptionDispatchInfo.Capture(ex).Throw();
            }
        }
        finally { _lifecycleGate.Release(); }
    }

    /// <summary>
    /// Audio travels through the browser page, so frames are not forwarded; this only checks that a
    /// session is active.
    /// </summary>
    public Task PublishAsync(Pcm16AudioFrame frame, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(frame);
        cancellationToken.ThrowIfCancellationRequested();
        lock (_stateGate)
        {
            if (_activeGeneration < 1 || _state is PublisherState.Idle or PublisherState.Stopped or PublisherState.Faulted)
                throw new InvalidOperationException("WEB_PUBLISHER_NOT_ACTIVE");
        }
        return Task.CompletedTask;
    }

    public Task UpdateSignedUrlAsync(RefreshSignedUrl refresh, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(refresh);
        ArgumentNullException.ThrowIfNull(refresh.SignedUrl);
        cancellationToken.ThrowIfCancellationRequested();
        if (refresh.Purpose != SignedUrlPurpose.CLIENT_PUSH || refresh.UrlExpiresAt.Offset != TimeSpan.Zero ||
            refresh.UrlExpiresAt <= DateTimeOffset.UtcNow)
        {
            throw new InvalidOperationException("CLIENT_PUSH_REFRESH_INVALID");
        }
        long generation;
        lock (_stateGate)
        {
            if (_activeGeneration < 1) throw new InvalidOperationException("WEB_PUBLISHER_NOT_ACTIVE");
            // The new URL goes to the bridge in every state, publishing included: the page's push
            // holds only the URL it was given, so a later reconnect must not fall back to the old one.
            _latestSignedUrl = refresh.SignedUrl;
            _latestUrlExpiry = refresh.UrlExpiresAt;
            generation = _activeGeneration;
        }
        return ApplyRefreshAsync(refresh, generation, cancellationToken);
    }

    private async Task ApplyRefreshAsync(RefreshSignedUrl refresh, long generation, CancellationToken cancellationToken)
    {
        await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _dispatcher.InvokeAsync(() => _host.RefreshSignedUrlAsync(
                new SignedPushCredential(refresh.SignedUrl, refresh.UrlExpiresAt), generation, cancellationToken), cancellationToken).ConfigureAwait(false);
            var evidence = await _dispatcher.InvokeAsync(() => _host.Evidence, cancellationToken).ConfigureAwait(false);
            // Publishing is entered only when the bridge evidence shows local sending for this
            // same generation, so stale evidence from an earlier session is ignored.
            if (evidence.Generation == generation && evidence.HasConnectedLocalSendEvidence)
                Transition(PublisherState.Publishing, generation);
        }
        finally { _lifecycleGate.Release(); }
    }

    public async Task SwitchToSelectedMicrophoneAsync(CancellationToken cancellationToken)
    {
        await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            long generation;
            lock (_stateGate) generation = _activeGeneration;
            // With no active session there is nothing to switch, and the selection is left
            // untouched.
            if (generation < 1) return;
            var selected = await _dispatcher.InvokeAsync(_selectedMicrophone, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("BROWSER_MICROPHONE_SELECTION_REQUIRED");
            // Storing the choice first means a later restart uses the same microphone, even if the
            // switch below fails.
            RequestMicrophone(selected);
            await _dispatcher.InvokeAsync(() => _host.SwitchMicrophoneAsync(selected.DeviceId, generation, cancellationToken), cancellationToken).ConfigureAwait(false);
            lock (_stateGate)
                if (_activeGeneration == generation)
                    _activeBrowserDeviceId = selected.DeviceId;
        }
        finally { _lifecycleGate.Release(); }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            long generation;
            lock (_stateGate) generation = _activeGeneration;
            // Stopping with no session still reports Stopped, so callers can always observe a
            // final state.
            if (generation < 1)
            {
                Transition(PublisherState.Stopped, 0);
                return;
            }
            Transition(PublisherState.Stopping, generation);
            try
            {
                await _dispatcher.InvokeAsync(() => _host.StopAsync(generation, cancellationToken), cancellationToken).ConfigureAwait(false);
                ClearSensitiveSession(generation);
                Transition(PublisherState.Stopped, generation);
            }
            catch
            {
                // The session data is kept when the host stop fails, so the generation stays
                // active and stop can be retried.
                Transition(PublisherState.Faulted, generation);
                throw;
            }
        }
        finally { _lifecycleGate.Release(); }
    }

    private async Task StopHostSafelyAsync(long generation)
    {
        try
        {
            // CancellationToken.None lets the cleanup run even after the caller's token caused the
            // failure; its own errors are swallowed so they cannot hide the original one.
            await _dispatcher.InvokeAsync(() => _host.StopAsync(generation, CancellationToken.None), CancellationToken.None).ConfigureAwait(false);
        }
        catch { }
    }


    private void HostOnStatusChanged(object? sender, TencentAudioBridgeStatusEventArgs args)
    {
        // Events from an earlier or already cleared generation are dropped.
        lock (_stateGate)
            if (_activeGeneration < 1 || args.Generation != _activeGeneration)
                return;

        // The lock is released before this read, so the state can change in between; Transition
        // re-locks to write it.
        var state = ResolvePublisherState(State, args.State);
        Transition(state, args.Generation, args.Code.ToString());
        if (state == PublisherState.Faulted)
            Faulted?.Invoke(this, new PublisherFaultEventArgs(
                new InvalidOperationException($"TENCENT_WEB_BRIDGE_{args.Code}"), args.Generation));
    }

    /// <summary>
    /// Maps a bridge state onto a publisher state; unknown bridge states keep the current state.
    /// </summary>
    internal static PublisherState ResolvePublisherState(
        PublisherState current, TencentAudioBridgeState bridgeState)
    {
        var mapped = bridgeState switch
        {
            TencentAudioBridgeState.Starting or TencentAudioBridgeState.Capturing or
            TencentAudioBridgeState.PushStartAccepted or TencentAudioBridgeState.SdkConnecting or
            TencentAudioBridgeState.SdkConnectedUnverified or TencentAudioBridgeState.Switching => PublisherState.Connecting,
            TencentAudioBridgeState.LocalSendingEvidence => PublisherState.Publishing,
            TencentAudioBridgeState.SdkReconnecting => PublisherState.Reconnecting,
            TencentAudioBridgeState.Stopping => PublisherState.Stopping,
            TencentAudioBridgeState.Stopped => PublisherState.Stopped,
            TencentAudioBridgeState.Failed or TencentAudioBridgeState.Rejected => PublisherState.Faulted,
            _ => current
        };
        // Switching microphones reports Starting-type bridge states, and this keeps a live
        // Publishing session from dropping back to Connecting.
        if (current == PublisherState.Publishing && mapped == PublisherState.Connecting)
            return current;
        return mapped;
    }

    private void HostOnFaulted(object? sender, TencentAudioBridgeFaultEventArgs args)
    {
        lock (_stateGate)
            if (_activeGeneration < 1 || args.Generation != _activeGeneration)
                return;

        Transition(PublisherState.Faulted, args.Generation, args.Code.ToString());
        Faulted?.Invoke(this, new PublisherFaultEventArgs(
            new InvalidOperationException($"TENCENT_WEB_HOST_{args.Code}"), args.Generation));
    }

    private void ClearSensitiveSession(long generation)
    {
        lock (_stateGate)
        {
            if (_activeGeneration != generation) return;
            _activeGeneration = 0;
            _activeBrowserDeviceId = null;
            _latestSignedUrl = null;
            _latestUrlExpiry = null;
        }
    }

    private void Transition(PublisherState state, long generation, string? diagnostic = null)
    {
        bool changed;
        lock (_stateGate)
        {
            // StateChanged fires only on a real change and is raised outside the lock, so handlers
            // may read State without deadlocking.
            changed = _state != state;
            _state = state;
        }
        if (changed)
            StateChanged?.Invoke(this, new PublisherStateChangedEventArgs(
                state, generation, SensitiveLogSanitizer.Sanitize(diagnostic)));
    }
}
