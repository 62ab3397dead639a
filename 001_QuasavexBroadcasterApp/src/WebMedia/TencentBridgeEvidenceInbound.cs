using TencentAudioBridge.Host.Protocol;

namespace Quasavex.Broadcaster.App.WebMedia;

/// <summary>
/// Inbound evidence for one request and generation; statistics fields are null when no statistics
/// accompany it.
/// </summary>
internal sealed record TencentBridgeEvidenceInbound(
    string RequestId,
    long Generation,
    TencentBridgeEvidenceKind EvidenceKind,
    TencentAudioBridgeConnectionStatus ConnectionStatus,
    DateTimeOffset? StatisticsAtUtc,
    long? AudioBitrateBitsPerSecond,
    long? AudioPacketsSent)
    : TencentBridgeInbound(RequestId, Generation);
