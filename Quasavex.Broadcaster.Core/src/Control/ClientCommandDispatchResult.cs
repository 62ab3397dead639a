/*
 * Describes how a client command was handled, whether to acknowledge it, and an optional error
 * code and media-stopped flag.
 */
namespace Quasavex.Broadcaster.Core.Control;

public sealed record ClientCommandDispatchResult(
    ClientCommandDispatchDisposition Disposition,
    string? ErrorCode = null,
    bool? MediaStopped = null)
{
    /// <summary>
    /// Only RetryLater withholds acknowledgement, so the command stays pending; every other
    /// disposition acknowledges.
    /// </summary>
    public bool ShouldAcknowledge => Disposition != ClientCommandDispatchDisposition.RetryLater;

    public static ClientCommandDispatchResult Retry(string errorCode) => new(
        ClientCommandDispatchDisposition.RetryLater,
        RequireErrorCode(errorCode));

    public static ClientCommandDispatchResult Reject(string errorCode) => new(
        ClientCommandDispatchDisposition.RejectedTerminal,
        RequireErrorCode(errorCode));

    /// <summary>
    /// Null, empty or whitespace codes throw ArgumentException, so Retry and Reject results always
    /// carry a code.
    /// </summary>
    private static string RequireErrorCode(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("A structured error code is required.", nameof(value));
        }

        return value;
    }
}
