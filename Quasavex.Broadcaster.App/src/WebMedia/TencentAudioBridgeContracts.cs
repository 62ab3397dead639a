using Quasavex.Broadcaster.Core.Security;

namespace Quasavex.Broadcaster.App.WebMedia;

/// <summary>
/// Runs work on the UI thread that owns the bridge; the publisher never touches the host directly.
/// </summary>
public interface IAsyncUiDispatcher
{
    Task InvokeAsync(Func<Task> action, CancellationToken cancellationToken);

    Task<T> InvokeAsync<T>(Func<T> action, CancellationToken cancellationToken);
}

/// <summary>
/// The browser page that captures the microphone and pushes it. Every command names the session
/// generation, and every event carries the generation it belongs to.
/// </summary>
public interface ITencentAudioBridgeHost
{
    TencentAudioBridgeEvidence Evidence { get; }

    event EventHandler<TencentAudioBridgeStatusEventArgs>? StatusChanged;
    event EventHandler<TencentAudioBridgeFaultEventArgs>? Faulted;

    Task StartMicrophoneAsync(string deviceId, SignedPushCredential credential, long generation, CancellationToken cancellationToken);

    Task RefreshSignedUrlAsync(SignedPushCredential credential, long generation, CancellationToken cancellationToken);

    Task SwitchMicrophoneAsync(string deviceId, long generation, CancellationToken cancellationToken);

    Task StopAsync(long generation, CancellationToken cancellationToken);
}

/// <summary>
/// What the page has proven for one generation; only connected local sending counts as publishing.
/// </summary>
public sealed record TencentAudioBridgeEvidence(long Generation, bool HasConnectedLocalSendEvidence);

public sealed record TencentBrowserMicrophone(string DeviceId, string Label);

/// <summary>
/// The page's own states, then the Sdk and LocalSendingEvidence states the host derives from
/// push-status and statistics evidence.
/// </summary>
public enum TencentAudioBridgeState
{
    BridgeReady,
    Starting,
    Capturing,
    PushStartAccepted,
    Switching,
    Stopping,
    Stopped,
    Failed,
    Rejected,
    SdkConnecting,
    SdkConnectedUnverified,
    SdkReconnecting,
    LocalSendingEvidence
}

public enum TencentAudioBridgeStatusCode
{
    Ok,
    SdkUnavailable,
    UnsupportedRuntime,
    InvalidMessage,
    InvalidState,
    StaleGeneration,
    InvalidDeviceId,
    DeviceNotUnique,
    DeviceEnumerationFailed,
    MediaPermissionDenied,
    MediaCaptureFailed,
    UrlInvalid,
    UrlExpired,
    SdkCaptureFailed,
    SdkPushFailed,
    SdkSwitchFailed,
    SdkRuntimeError,
    TestMediaUnavailable,
    TestMediaFailed,
    StopFailed,
    RemoteAudioNotVerified
}

/// <summary>
/// A message from the page; RequestId is null for messages the page sends on its own.
/// </summary>
internal abstract record TencentBridgeInbound(string? RequestId, long Generation);

internal sealed record TencentBridgeStatusInbound(
    string? RequestId,
    long Generation,
    TencentAudioBridgeState State,
    TencentAudioBridgeStatusCode Code)
    : TencentBridgeInbound(RequestId, Generation);

internal sealed record TencentBridgeDevicesInbound(
    string RequestId,
    long Generation,
    IReadOnlyList<TencentBrowserMicrophone> Devices)
    : TencentBridgeInbound(RequestId, Generation);

public sealed class TencentAudioBridgeStatusEventArgs : EventArgs
{
    public TencentAudioBridgeStatusEventArgs(long generation, TencentAudioBridgeState state, TencentAudioBridgeStatusCode code)
    {
        Generation = generation;
        State = state;
        Code = code;
    }

    public long Generation { get; }
    public TencentAudioBridgeState State { get; }
    public TencentAudioBridgeStatusCode Code { get; }
}

public sealed class TencentAudioBridgeFaultEventArgs : EventArgs
{
    public TencentAudioBridgeFaultEventArgs(long generation, TencentAudioBridgeStatusCode code)
    {
        Generation = generation;
        Code = code;
    }

    public long Generation { get; }
    public TencentAudioBridgeStatusCode Code { get; }
}
