/*
 * Picks one browser audio input either by an exact device identifier or by comparing a normalized
 * Windows endpoint name with normalized browser labels. Each entry point returns an outcome, the
 * input only when exactly one matched, and a diagnostic code. Zero or several matches always yield
 * manual selection required.
 */
using System.Text.RegularExpressions;

namespace Quasavex.Broadcaster.Core.Devices;

/// <summary>
/// Selects a browser microphone through an explicit device identifier or through the
/// exact, unique label of its Windows capture endpoint. This policy selects no input
/// unless that evidence identifies exactly one.
/// </summary>
public static partial class BrowserMicrophoneSelectionPolicy
{
    /// <summary>
    /// Inputs with a blank DeviceId are filtered out before the label comparison, so they can never
    /// be chosen even when their label matches.
    /// </summary>
    public static BrowserMicrophoneSelection MatchExactUniqueLabel(string windowsDisplayName, IReadOnlyCollection<BrowserAudioInput> browserInputs)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(windowsDisplayName);
        ArgumentNullException.ThrowIfNull(browserInputs);

        // Both sides go through NormalizeLabel, so "USB Mic" matches a browser label "USB  Mic
        // (1a2b:3c4d)" because both become "USB Mic".
        string expected = NormalizeLabel(windowsDisplayName);
        BrowserAudioInput[] matches = [.. browserInputs.Where(input =>
            !string.IsNullOrWhiteSpace(input.DeviceId) && string.Equals(NormalizeLabel(input.Label), expected, StringComparison.OrdinalIgnoreCase))];

        // Two inputs whose normalized labels are equal ignoring case give the ambiguous code
        // instead of picking one.
        return matches.Length == 1
            ? new(BrowserMicrophoneSelectionOutcome.ExactUniqueMatch, matches[0], "WEB_MIC_EXACT_UNIQUE")
            : new(BrowserMicrophoneSelectionOutcome.ManualSelectionRequired, null,
                matches.Length == 0 ? "WEB_MIC_NO_EXACT_LABEL_MATCH" : "WEB_MIC_AMBIGUOUS_EXACT_LABEL");
    }

    public static BrowserMicrophoneSelection SelectExplicit(string deviceId, IReadOnlyCollection<BrowserAudioInput> browserInputs)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        ArgumentNullException.ThrowIfNull(browserInputs);

        // Unlike labels, identifiers are compared ordinally and case-sensitively. A duplicated
        // identifier also reports the stale code, because any count other than one fails.
        BrowserAudioInput[] matches = [.. browserInputs.Where(input => string.Equals(input.DeviceId, deviceId, StringComparison.Ordinal))];
        return matches.Length == 1
            ? new(BrowserMicrophoneSelectionOutcome.ExplicitSelection, matches[0], "WEB_MIC_EXPLICIT")
            : new(BrowserMicrophoneSelectionOutcome.ManualSelectionRequired, null, "WEB_MIC_EXPLICIT_DEVICE_STALE");
    }

    private static string NormalizeLabel(string value)
    {
        // Trims, applies Unicode normalization form C, then collapses every whitespace run,
        // including tabs and newlines, into one space.
        string normalized = WhitespacePattern().Replace(value.Trim().Normalize(), " ");
        // Only a final parenthesized pair of four-digit hex groups, preceded by whitespace, is
        // removed, and at most one such suffix.
        return UsbHardwareIdSuffixPattern().Replace(normalized, string.Empty).TrimEnd();
    }

    [GeneratedRegex(@"\s+", RegexOptions.CultureInvariant)]
    private static partial Regex WhitespacePattern();

    [GeneratedRegex(@"\s+\([0-9a-fA-F]{4}:[0-9a-fA-F]{4}\)$", RegexOptions.CultureInvariant)]
    private static partial Regex UsbHardwareIdSuffixPattern();
}
