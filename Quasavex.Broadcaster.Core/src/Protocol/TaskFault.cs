namespace Quasavex.Broadcaster.Core.Protocol;

/// <summary>Client to service report for a failure in the currently owned lease.</summary>
public sealed record TaskFault(
    string TaskId,
    string LeaseId,
    long Epoch,
    string Code,
    string SanitizedMessage);
