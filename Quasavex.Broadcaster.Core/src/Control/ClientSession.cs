/*
 * Models a client session identity as a task, a lease, a positive epoch and a task state. Start
 * and stop result records wrap that identity and flag duplicate calls, and a session exception
 * carries an error code. The identity constructor validates every value before storing anything.
 */
namespace Quasavex.Broadcaster.Core.Control;

public sealed record ClientSessionIdentity
{
    public ClientSessionIdentity(
        string taskId,
        string leaseId,
        long epoch,
        ClientSessionTaskState taskState)
    {
        TaskId = RequireValue(taskId, nameof(taskId));
        LeaseId = RequireValue(leaseId, nameof(leaseId));
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(epoch, nameof(epoch));

        Epoch = epoch;
        TaskState = taskState;
    }

    public string TaskId { get; }

    public string LeaseId { get; }

    public long Epoch { get; }

    public ClientSessionTaskState TaskState { get; }

    private static string RequireValue(string value, string parameterName)
    {
        // A value such as "lease\n1" is refused because it contains a control character, even
        // though it is not blank.
        if (string.IsNullOrWhiteSpace(value) || value.Any(char.IsControl))
        {
            throw new ArgumentException(
                "A non-empty safe value is required.",
                parameterName);
        }

        return value;
    }
}

public sealed record ClientSessionStartResult(
    ClientSessionIdentity Session,
    bool Duplicate);

public sealed record ClientSessionStopResult(
    ClientSessionIdentity Session,
    ClientSessionStopStatus Status,
    bool Duplicate);

public sealed class ClientSessionException : Exception
{
    /// <summary>
    /// base(code) runs before the check below, so a blank code surfaces as ArgumentException
    /// instead of this exception.
    /// </summary>
    public ClientSessionException(string code)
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
