using TencentAudioBridge.Host.Protocol;

namespace Quasavex.Broadcaster.App.WebMedia;

/// <summary>
/// Inbound evidence for one request and generation; statistics fields are null when no statistics
/// accompany it.
/// </summary>
internal sealed record TencentBridgeEvidenceInbound(
    string? RequestId,
    long Generation,
    TencentBridgeEvidenceKind EvidenceKind,
    TencentAudioBridgeConnectionStatus ConnectionStatus = TencentAudioBridgeConnectionStatus.Unknown,
    DateTimeOffset? StatisticsAtUtc = null,
    long? AudioBitrateBitsPerSecond = null,
    long? AudioPacketsSent = null)
    : TencentBridgeInbound(RequestId, Generation);
