/*
 * Describes a control command sent to one client and the acknowledgement that client returns. The
 * command constructor rejects blank identifiers, a non-UTC timestamp and a null payload. It then
 * exposes the payload's command type, task, lease and epoch as read-only properties of its own.
 * The acknowledgement echoes those fields with a result, an optional error code and details.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quasavex.Broadcaster.Core.Control;

public sealed record ClientControlCommandWire
{
    public ClientControlCommandWire(
        string commandId,
        string targetClientId,
        DateTimeOffset issuedAt,
        ClientControlPayload payload)
    {
        CommandId = RequireIdentifier(commandId, nameof(commandId));
        TargetClientId = RequireIdentifier(targetClientId, nameof(targetClientId));

        // Only the offset is checked, not the instant: 12:00+02:00 is the same moment as 10:00Z
        // but is still rejected, so callers must convert to UTC first.
        if (issuedAt.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException("issued_at must use UTC.", nameof(issuedAt));
        }

        IssuedAt = issuedAt;
        Payload = payload ?? throw new ArgumentNullException(nameof(payload));
    }

    public string CommandId { get; }

    public string Type { get; } = "ClientControlCommand";

    public string TargetClientId { get; }

    public DateTimeOffset IssuedAt { get; }

    public ClientControlPayload Payload { get; }

    /// <summary>
    /// These four members read from Payload on each access instead of storing copies, so they
    /// cannot drift from it.
    /// </summary>
    public ClientControlCommandType CommandType => Payload.CommandType;

    public string? TaskId => Payload.TaskId;

    public string? LeaseId => Payload.LeaseId;

    public long Epoch => Payload.Epoch;

    private static string RequireIdentifier(string value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("A non-empty identifier is required.", parameterName);
        }

        return value;
    }
}

public sealed record ClientControlCommandAckDetails(bool? MediaStopped = null);

public sealed record ClientControlCommandAckWire(
    string CommandId,
    string ClientId,
    ClientControlCommandType CommandType,
    ClientControlAckResult Result,
    string? TaskId,
    string? LeaseId,
    long Epoch,
    string? ErrorCode,
    DateTimeOffset ObservedAt,
    ClientControlCommandAckDetails? Details)
{
    public string Type { get; } = "ClientControlCommandAck";
}
