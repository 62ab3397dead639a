/*
 * Declares the control-center client contract: a connection state, one event per incoming command
 * type plus a fault event, and async calls to connect under a client id, send heartbeats, report
 * task faults and disconnect.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Quasavex.Broadcaster.Core.Protocol;

namespace Quasavex.Broadcaster.Core.Abstractions
{
    /// <summary>
    /// Offline is the first member, so it is the value an unset field of this type holds.
    /// </summary>
    public enum ControlConnectionState
    {
        Offline,
        Connecting,
        Online,
        Reconnecting,
        Simulated,
        Faulted
    }

    public interface IControlCenterClient
    {
        ControlConnectionState State { get; }

        event EventHandler<StartCaptureTask>? StartCaptureTaskReceived;
        event EventHandler<StopCaptureTask>? StopCaptureTaskReceived;
        event EventHandler<TaskStateSnapshot>? TaskStateSnapshotReceived;
        event EventHandler<RefreshSignedUrl>? SignedUrlRefreshed;
        event EventHandler<Exception>? Faulted;

        Task ConnectAsync(string clientId, CancellationToken cancellationToken);
        Task SendHeartbeatAsync(ClientHeartbeat heartbeat, CancellationToken cancellationToken);
        Task ReportFaultAsync(TaskFault fault, CancellationToken cancellationToken);
        Task DisconnectAsync(CancellationToken cancellationToken);
    }
}
