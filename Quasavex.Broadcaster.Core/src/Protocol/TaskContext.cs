/*
 * Two immutable task descriptors are validated at construction. TaskContext carries a slot id and
 * TaskStateContext does not; both require non-blank strings and an epoch of at least 1.
 * HasSameMediaIdentity compares TaskId, LeaseId and StreamName ordinally and ignores Epoch and
 * SlotId, so a task is recognised across epochs. TaskStateContext.Matches adds the epoch check.
 * Record equality (==, Equals) still compares every property.
 */
namespace Quasavex.Broadcaster.Core.Protocol;

public sealed record TaskContext
{
    public TaskContext(
        string taskId,
        string leaseId,
        long epoch,
        string slotId,
        string streamName)
    {
        TaskId = RequireValue(taskId, nameof(taskId));
        LeaseId = RequireValue(leaseId, nameof(leaseId));
        // Epochs of 0 and below throw. The string checks around it throw ArgumentException with
        // the offending parameter name.
        if (epoch < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(epoch));
        }

        Epoch = epoch;
        SlotId = RequireValue(slotId, nameof(slotId));
        StreamName = RequireValue(streamName, nameof(streamName));
    }

    public string TaskId { get; }
    public string LeaseId { get; }
    public long Epoch { get; }
    public string SlotId { get; }
    public string StreamName { get; }

    /// <summary>
    /// Ordinal comparison is case-sensitive, so "Stream-A" and "stream-a" are different identities.
    /// </summary>
    public bool HasSameMediaIdentity(TaskContext other)
        => string.Equals(TaskId, other.TaskId, StringComparison.Ordinal) &&
            string.Equals(LeaseId, other.LeaseId, StringComparison.Ordinal) &&
            string.Equals(StreamName, other.StreamName, StringComparison.Ordinal);

    public bool HasSameMediaIdentity(TaskStateContext other)
        => string.Equals(TaskId, other.TaskId, StringComparison.Ordinal) &&
            string.Equals(LeaseId, other.LeaseId, StringComparison.Ordinal) &&
            string.Equals(StreamName, other.StreamName, StringComparison.Ordinal);

    public bool HasSameTaskAndLease(string taskId, string leaseId)
        => string.Equals(TaskId, taskId, StringComparison.Ordinal) &&
            string.Equals(LeaseId, leaseId, StringComparison.Ordinal);

    /// <summary>
    /// Builds the copy through the constructor, so the new epoch is validated again and
    /// WithEpoch(0) throws. The other values carry over unchanged.
    /// </summary>
    public TaskContext WithEpoch(long epoch)
        => new(TaskId, LeaseId, epoch, SlotId, StreamName);

    private static string RequireValue(string? value, string parameterName)
    {
        // Whitespace-only strings count as missing, so "  " is rejected the same way as null or
        // empty.
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Value is required.", parameterName);
        }

        return value;
    }
}

public sealed record TaskStateContext
{
    public TaskStateContext(string taskId, string leaseId, long epoch, string streamName)
    {
        TaskId = RequireValue(taskId, nameof(taskId));
        LeaseId = RequireValue(leaseId, nameof(leaseId));
        if (epoch < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(epoch));
        }

        Epoch = epoch;
        StreamName = RequireValue(streamName, nameof(streamName));
    }

    public string TaskId { get; }

    public string LeaseId { get; }

    public long Epoch { get; }

    public string StreamName { get; }

    public bool HasSameMediaIdentity(TaskContext other)
        => string.Equals(TaskId, other.TaskId, StringComparison.Ordinal) &&
            string.Equals(LeaseId, other.LeaseId, StringComparison.Ordinal) &&
            string.Equals(StreamName, other.StreamName, StringComparison.Ordinal);

    public bool HasSameMediaIdentity(TaskStateContext other)
        => string.Equals(TaskId, other.TaskId, StringComparison.Ordinal) &&
            string.Equals(LeaseId, other.LeaseId, StringComparison.Ordinal) &&
            string.Equals(StreamName, other.StreamName, StringComparison.Ordinal);

    /// <summary>
    /// True only when the three identity fields match and the epochs are equal. A context at epoch
    /// 3 does not match one at epoch 4 of the same task.
    /// </summary>
    public bool Matches(TaskContext other)
        => HasSameMediaIdentity(other) && Epoch == other.Epoch;

    private static string RequireValue(string? value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Value is required.", parameterName);
        }

        return value;
    }
}
