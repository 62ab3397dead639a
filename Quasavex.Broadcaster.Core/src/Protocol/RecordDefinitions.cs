/*
 * Immutable records carry protocol messages: a task state snapshot, start, stop and signed-URL
 * refresh commands, and the result of applying one of them.
 */
using Quasavex.Broadcaster.Core.Security;

namespace Quasavex.Broadcaster.Core.Protocol;

public sealed record TaskStateSnapshot(
    TaskStateContext Context,
    TaskExpectedState ExpectedState,
    MediaAction MediaAction);

public sealed record StartCaptureTask(
    TaskContext Context,
    SignedUrlPurpose Purpose,
    SensitiveUrl SignedPushUrl,
    DateTimeOffset UrlExpiresAt);

public sealed record StopCaptureTask(
    string TaskId,
    string LeaseId,
    long Epoch);

public sealed record RefreshSignedUrl(
    string TaskId,
    string LeaseId,
    long Epoch,
    SignedUrlPurpose Purpose,
    SensitiveUrl SignedUrl,
    DateTimeOffset UrlExpiresAt);

/// <summary>
/// EffectConfirmed defaults to true, so a result built with only an outcome and a diagnostic counts
/// as confirmed.
/// </summary>
public sealed record ProtocolApplyResult(
    ProtocolApplyOutcome Outcome,
    string Diagnostic,
    bool EffectConfirmed = true)
{
    /// <summary>
    /// Duplicate counts as applied, so a repeated command reports success like the first.
    /// </summary>
    public bool IsApplied => Outcome is ProtocolApplyOutcome.Applied or ProtocolApplyOutcome.Duplicate;

    /// <summary>
    /// Applied with EffectConfirmed false counts as applied but is not terminal success, while
    /// Duplicate with EffectConfirmed true is both.
    /// </summary>
    public bool IsTerminalSuccess => IsApplied && EffectConfirmed;
}
