/*
 * Holds the control-channel enums: command types, dispatch outcomes, wire acknowledgement results,
 * session task states and stream-code statuses.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using Quasavex.Broadcaster.Core.Audio;
using Quasavex.Broadcaster.Core.Devices;
using Quasavex.Broadcaster.Core.Identity;
using Quasavex.Broadcaster.Core.Protocol;
using Quasavex.Broadcaster.Core.Security;

namespace Quasavex.Broadcaster.Core.Control
{
    public enum ClientControlCommandType
    {
        StartCaptureTask,
        StopCaptureTask,
        RefreshSignedUrl,
        TaskStateSnapshot
    }

    /// <summary>
    /// Has four outcomes, while ClientControlAckResult has three; RetryLater has no ack value of
    /// the same name.
    /// </summary>
    public enum ClientCommandDispatchDisposition
    {
        Accepted,
        Duplicate,
        RejectedTerminal,
        RetryLater
    }

    /// <summary>
    /// Upper-case member names, unlike the other enums here.
    /// </summary>
    public enum ClientControlAckResult
    {
        ACCEPTED,
        DUPLICATE,
        REJECTED_TERMINAL
    }

    public enum ClientSessionTaskState
    {
        Reserved,
        WaitingAsr,
        AsrStarting,
        Active,
        Draining,
        Stopped,
        Faulted
    }

    public enum ClientStreamCodeStatus
    {
        Available,
        Selected,
        Unavailable
    }
}
