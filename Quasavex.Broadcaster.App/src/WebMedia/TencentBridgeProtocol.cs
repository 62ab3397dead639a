namespace TencentAudioBridge.Host.Protocol;

/// <summary>
/// The evidence_type values the bridge page sends: FIRST_AUDIO_FRAME, PUSH_STATUS and STATISTICS.
/// </summary>
public enum TencentBridgeEvidenceKind
{
    FirstAudioFrame,
    PushStatus,
    Statistics
}

/// <summary>
/// The page's push_status 0 to 3; Unknown marks evidence that carries no push status.
/// </summary>
public enum TencentAudioBridgeConnectionStatus
{
    Unknown = -1,
    Disconnected = 0,
    Connecting = 1,
    Connected = 2,
    Reconnecting = 3
}
