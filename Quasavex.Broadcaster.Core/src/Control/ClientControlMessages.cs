using Quasavex.Broadcaster.Core.Protocol;

namespace Quasavex.Broadcaster.Core.Control;

/// <summary>
/// Capabilities are written in ordinal key order by the codec, whatever order the dictionary holds.
/// </summary>
public sealed record ClientRegisterWire(
    string ClientId,
    string BootId,
    string ProtocolVersion,
    string? AgentVersion,
    IReadOnlyDictionary<string, bool> Capabilities);

public sealed record ClientRegisterAckWire(
    string ClientId,
    string ConnectionId,
    DateTimeOffset ServerTime,
    int HeartbeatIntervalSeconds,
    bool BootChanged,
    bool MediaRecoveryRequired);

/// <summary>
/// Command type, task, lease and epoch are taken from the wrapped protocol record, so a payload can
/// never name another task than the command it carries.
/// </summary>
public abstract record ClientControlPayload(
    ClientControlCommandType CommandType,
    string? TaskId,
    string? LeaseId,
    long Epoch);

public sealed record ClientStartCapturePayload(StartCaptureTask Command)
    : ClientControlPayload(ClientControlCommandType.StartCaptureTask, Command.Context.TaskId, Command.Context.LeaseId, Command.Context.Epoch);

public sealed record ClientStopCapturePayload(StopCaptureTask Command, string Reason)
    : ClientControlPayload(ClientControlCommandType.StopCaptureTask, Command.TaskId, Command.LeaseId, Command.Epoch);

public sealed record ClientRefreshSignedUrlPayload(RefreshSignedUrl Command)
    : ClientControlPayload(ClientControlCommandType.RefreshSignedUrl, Command.TaskId, Command.LeaseId, Command.Epoch);

public sealed record ClientTaskStateSnapshotPayload(TaskStateSnapshot Snapshot)
    : ClientControlPayload(ClientControlCommandType.TaskStateSnapshot, Snapshot.Context.TaskId, Snapshot.Context.LeaseId, Snapshot.Context.Epoch);

public sealed record ClientStreamCodeAssignment(string StreamCode, ClientStreamCodeStatus Status);

public sealed record ClientStreamCodeList(IReadOnlyList<ClientStreamCodeAssignment> StreamCodes);

public sealed class ClientStreamCodeException : Exception
{
    /// <summary>
    /// The code doubles as the exception message, and a blank code throws ArgumentException
    /// instead.
    /// </summary>
    public ClientStreamCodeException(string code)
        : base(code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            throw new ArgumentException(
                "An error code is required.",
                nameof(code));
        }

        Code = code;
    }

    public string Code { get; }
}
