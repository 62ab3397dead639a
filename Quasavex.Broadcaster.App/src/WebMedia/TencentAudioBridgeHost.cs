using System.Text.Json;
using Quasavex.Broadcaster.Core.Security;
using TencentAudioBridge.Host.Protocol;

namespace Quasavex.Broadcaster.App.WebMedia;

/// <summary>
/// The narrow seam to the bridge page: the host gives it its content and SDK once, posts JSON
/// commands to it and receives its JSON texts. The window joins it to a WebView2 control.
/// </summary>
internal interface ITencentAudioBridgePage
{
    event EventHandler<string>? MessageReceived;

    Task LoadAsync(string bridgeContentDirectory, string sdkScript, CancellationToken cancellationToken);

    void PostMessage(string json);
}

/// <summary>
/// A refused or impossible bridge command, named by the page's status code.
/// </summary>
internal sealed class TencentAudioBridgeException : InvalidOperationException
{
    public TencentAudioBridgeException(TencentAudioBridgeStatusCode code)
        : base($"TENCENT_WEB_BRIDGE_{code}")
    {
        Code = code;
    }

    public TencentAudioBridgeStatusCode Code { get; }
}

/// <summary>
/// Drives the bridge page: every command carries a request id and the generation, and waits for the
/// page's answer with that id; every page text goes through the fail-closed parser, and statuses and
/// evidence count only for the current generation. It runs on the UI thread that owns the page, so
/// its awaits keep their context.
/// </summary>
internal sealed class TencentAudioBridgeHost : ITencentAudioBridgeHost
{
    private static readonly TimeSpan DefaultCommandTimeout = TimeSpan.FromSeconds(15);
    private readonly TencentAudioBridgeHostOptions _options;
    private readonly ITencentAudioBridgePage _page;
    private readonly object _gate = new();
    private readonly Dictionary<string, TaskCompletionSource<TencentBridgeInbound>> _pending = new(StringComparer.Ordinal);
    private Task? _sdkLoad;
    private long _nextRequestId;
    private long _generation;
    private bool _connected;
    private TencentAudioBridgeEvidence _evidence = new(0, false);

    internal TencentAudioBridgeHost(TencentAudioBridgeHostOptions options, ITencentAudioBridgePage page)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _page = page ?? throw new ArgumentNullException(nameof(page));
        _page.MessageReceived += OnPageMessage;
    }

    public event EventHandler<TencentAudioBridgeStatusEventArgs>? StatusChanged;
    public event EventHandler<TencentAudioBridgeFaultEventArgs>? Faulted;

    public TencentAudioBridgeEvidence Evidence
    {
        get { lock (_gate) return _evidence; }
    }

    internal async Task<IReadOnlyList<TencentBrowserMicrophone>> ListMicrophonesAsync(CancellationToken cancellationToken)
    {
        // The page answers a device list under a generation of at least 1, so a list asked before
        // any session names generation 1.
        long generation;
        lock (_gate) generation = Math.Max(_generation, 1);
        TencentBridgeInbound answer = await SendAsync("LIST_MICROPHONES", generation, [], cancellationToken);
        return answer is TencentBridgeDevicesInbound devices
            ? devices.Devices
            : throw Refusal(answer);
    }

    public Task StartMicrophoneAsync(string deviceId, SignedPushCredential credential, long generation, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(credential);
        lock (_gate)
        {
            // A new session starts with no evidence; nothing proven for an earlier one carries over.
            _generation = generation;
            _connected = false;
            _evidence = new TencentAudioBridgeEvidence(generation, false);
        }

        List<KeyValuePair<string, object?>> fields =
        [
            new("device_id", deviceId),
            .. CredentialFields(credential)
        ];
        if (!string.IsNullOrWhiteSpace(_options.TestMediaPath))
        {
            fields.Add(new("test_media_path", _options.TestMediaPath));
        }

        return CommandAsync("START", generation, fields, cancellationToken);
    }

    public Task RefreshSignedUrlAsync(SignedPushCredential credential, long generation, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(credential);
        return CommandAsync("REFRESH_SIGNED_URL", generation, CredentialFields(credential), cancellationToken);
    }

    public Task SwitchMicrophoneAsync(string deviceId, long generation, CancellationToken cancellationToken)
        => CommandAsync("SWITCH_MICROPHONE", generation, [new("device_id", deviceId)], cancellationToken);

    public Task StopAsync(long generation, CancellationToken cancellationToken)
        => CommandAsync("STOP", generation, [], cancellationToken);

    /// <summary>
    /// The signed URL is revealed only into the command text for the page, never into a log.
    /// </summary>
    private static KeyValuePair<string, object?>[] CredentialFields(SignedPushCredential credential) =>
    [
        new("signed_url", credential.Url.Reveal()),
        new("url_expires_at_ms", credential.ExpiresAtUtc.ToUnixTimeMilliseconds())
    ];

    private async Task CommandAsync(
        string command,
        long generation,
        IEnumerable<KeyValuePair<string, object?>> fields,
        CancellationToken cancellationToken)
    {
        TencentBridgeInbound answer = await SendAsync(command, generation, fields, cancellationToken);
        if (answer is not TencentBridgeStatusInbound
            {
                Code: TencentAudioBridgeStatusCode.Ok,
                State: not (TencentAudioBridgeState.Failed or TencentAudioBridgeState.Rejected)
            })
        {
            throw Refusal(answer);
        }
    }

    private async Task<TencentBridgeInbound> SendAsync(
        string command,
        long generation,
        IEnumerable<KeyValuePair<string, object?>> fields,
        CancellationToken cancellationToken)
    {
        await EnsureSdkLoadedAsync();
        string requestId = $"req-{Interlocked.Increment(ref _nextRequestId)}";
        TaskCompletionSource<TencentBridgeInbound> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate) _pending[requestId] = answer;
        try
        {
            Dictionary<string, object?> message = new(fields, StringComparer.Ordinal)
            {
                ["channel"] = TencentAudioBridgeMessageParser.Channel,
                ["version"] = TencentAudioBridgeMessageParser.Version,
                ["kind"] = "command",
                ["command"] = command,
                ["request_id"] = requestId,
                ["generation"] = generation
            };
            _page.PostMessage(JsonSerializer.Serialize(message));
            // No answer in time fails the call with TimeoutException; a late answer then finds no
            // pending request and is dropped.
            return await answer.Task.WaitAsync(_options.CommandTimeout ?? DefaultCommandTimeout, cancellationToken);
        }
        finally
        {
            lock (_gate) _pending.Remove(requestId);
        }
    }

    /// <summary>
    /// Loads and verifies the SDK once, before the first command, on the UI thread that makes every
    /// call; an SDK that is missing or not approved leaves the bridge unavailable for good, as no
    /// later command could change that, and faults the host once.
    /// </summary>
    private Task EnsureSdkLoadedAsync() => _sdkLoad ??= LoadSdkAsync();

    private async Task LoadSdkAsync()
    {
        string script;
        try
        {
            script = await new VerifiedScriptFileSource(_options.SdkFilePath, _options.SdkSha256).LoadAsync(CancellationToken.None);
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
        {
            Faulted?.Invoke(this, new TencentAudioBridgeFaultEventArgs(Volatile.Read(ref _generation), TencentAudioBridgeStatusCode.SdkUnavailable));
            throw new TencentAudioBridgeException(TencentAudioBridgeStatusCode.SdkUnavailable);
        }

        await _page.LoadAsync(_options.BridgeContentDirectory, script, CancellationToken.None);
    }

    private void OnPageMessage(object? sender, string json)
    {
        // What the parser refuses is dropped: the page never gets to invent a fact.
        if (!TencentAudioBridgeMessageParser.TryParse(json, out TencentBridgeInbound? message) || message is null)
        {
            return;
        }

        TaskCompletionSource<TencentBridgeInbound>? answer = null;
        long generation;
        lock (_gate)
        {
            generation = _generation;
            if (message.RequestId is not null)
            {
                _pending.TryGetValue(message.RequestId, out answer);
            }
        }

        if (message.Generation == generation)
        {
            if (message is TencentBridgeStatusInbound status)
            {
                StatusChanged?.Invoke(this, new TencentAudioBridgeStatusEventArgs(generation, status.State, status.Code));
            }
            else if (message is TencentBridgeEvidenceInbound evidence && ApplyEvidence(evidence) is { } derived)
            {
                StatusChanged?.Invoke(this, new TencentAudioBridgeStatusEventArgs(generation, derived, TencentAudioBridgeStatusCode.Ok));
            }
        }

        answer?.TrySetResult(message);
    }

    /// <summary>
    /// Push status 1 to 3 maps to the Sdk states; audio packets counted while connected prove local
    /// sending. Anything short of a connected push withdraws that proof.
    /// </summary>
    private TencentAudioBridgeState? ApplyEvidence(TencentBridgeEvidenceInbound evidence)
    {
        lock (_gate)
        {
            if (evidence.EvidenceKind == TencentBridgeEvidenceKind.PushStatus)
            {
                _connected = evidence.ConnectionStatus == TencentAudioBridgeConnectionStatus.Connected;
                _evidence = _evidence with { HasConnectedLocalSendEvidence = _connected && _evidence.HasConnectedLocalSendEvidence };
                return evidence.ConnectionStatus switch
                {
                    TencentAudioBridgeConnectionStatus.Connecting => TencentAudioBridgeState.SdkConnecting,
                    TencentAudioBridgeConnectionStatus.Connected => TencentAudioBridgeState.SdkConnectedUnverified,
                    TencentAudioBridgeConnectionStatus.Reconnecting => TencentAudioBridgeState.SdkReconnecting,
                    _ => null
                };
            }

            if (evidence.EvidenceKind == TencentBridgeEvidenceKind.Statistics
                && _connected && evidence.AudioPacketsSent > 0 && !_evidence.HasConnectedLocalSendEvidence)
            {
                _evidence = _evidence with { HasConnectedLocalSendEvidence = true };
                return TencentAudioBridgeState.LocalSendingEvidence;
            }

            return null;
        }
    }

    private static TencentAudioBridgeException Refusal(TencentBridgeInbound answer) => new(
        answer is TencentBridgeStatusInbound { Code: not TencentAudioBridgeStatusCode.Ok } status
            ? status.Code
            : TencentAudioBridgeStatusCode.InvalidMessage);
}
