/*
 * Immutable snapshot of client state, held task and lease, audio endpoint and level, and WebRTC
 * push status, with nullable task fields.
 */
namespace Quasavex.Broadcaster.Core.Protocol;

public sealed record ClientHeartbeat(
    BroadcasterState State,
    string ClientId,
    string? TaskId,
    string? LeaseId,
    long? Epoch,
    string? EndpointId,
    string? EndpointDisplayName,
    bool PcmDetected,
    float AudioLevel,
    string? WebRtcPushState,
    string? LastError);
