/*
 * Holds the protocol enums for broadcaster state, media actions, apply outcomes, signed-URL
 * purposes and expected task state.
 */
namespace Quasavex.Broadcaster.Core.Protocol
{
    public enum BroadcasterState
    {
        OFFLINE,
        ONLINE,
        RESERVED,
        CAPTURING,
        PUSHING,
        RECONNECTING,
        STOPPING
    }

    public enum MediaAction
    {
        START,
        KEEP_RUNNING,
        STOP
    }

    /// <summary>
    /// One Applied value, one Duplicate value, and nine Rejected values, each naming its own
    /// reason.
    /// </summary>
    public enum ProtocolApplyOutcome
    {
        Applied,
        Duplicate,
        RejectedNoCurrentTask,
        RejectedDifferentMediaIdentity,
        RejectedOldEpoch,
        RejectedSnapshotRequired,
        RejectedInvalidState,
        RejectedInvalidMessage,
        RejectedUnsupportedPurpose,
        RejectedInvalidTimestamp,
        RejectedExpiredUrl
    }

    public enum SignedUrlPurpose
    {
        CLIENT_PUSH,
        ASR_PLAYBACK,
        RECORDER_PLAYBACK
    }

    /// <summary>
    /// Repeats five BroadcasterState names; OFFLINE and ONLINE are absent.
    /// </summary>
    public enum TaskExpectedState
    {
        RESERVED,
        CAPTURING,
        PUSHING,
        RECONNECTING,
        STOPPING
    }
}
