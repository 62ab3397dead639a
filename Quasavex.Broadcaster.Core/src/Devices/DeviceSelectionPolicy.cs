/*
 * Chooses an audio endpoint from the active list: a manual pin when configured, otherwise the
 * single probed candidate that is also active, otherwise the current endpoint if it is still
 * active. StableIds are matched ignoring case throughout. ChangedFrom lets a caller tell whether a
 * decision moves away from the current endpoint.
 */
namespace Quasavex.Broadcaster.Core.Devices;

public sealed record DeviceSelectionDecision(DeviceSelectionOutcome Outcome, Audio.AudioEndpoint? SelectedEndpoint, string Diagnostic)
{
    /// <summary>
    /// Returns false when no endpoint was selected, so an empty decision never counts as a change.
    /// </summary>
    public bool ChangedFrom(string currentEndpointId) => SelectedEndpoint is not null
        && !string.Equals(SelectedEndpoint.StableId, currentEndpointId, StringComparison.OrdinalIgnoreCase);
}

public sealed record DevicePreference(DeviceSelectionMode Mode, string? PinnedEndpointId);

/// <summary>
/// Chooses only from verified information. When more than one verified candidate exists,
/// no endpoint is guessed.
/// </summary>
public static class DeviceSelectionPolicy
{
    public static DeviceSelectionDecision Decide(
        DevicePreference preference,
        string? currentEndpointId,
        IReadOnlyList<Audio.AudioEndpoint> activeEndpoints,
        IReadOnlyList<Audio.AudioEndpoint> probedCandidates)
    {
        ArgumentNullException.ThrowIfNull(preference);
        ArgumentNullException.ThrowIfNull(activeEndpoints);
        ArgumentNullException.ThrowIfNull(probedCandidates);

        // Endpoints whose StableIds differ only by case collapse to the first occurrence, which
        // keeps ToDictionary from throwing on duplicates.
        var activeById = activeEndpoints
            .GroupBy(endpoint => endpoint.StableId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        // In pinned mode the probed candidates and the current endpoint are ignored. A missing pin
        // yields no endpoint rather than a fallback.
        if (preference.Mode == DeviceSelectionMode.ManualPinned)
        {
            return !string.IsNullOrWhiteSpace(preference.PinnedEndpointId) && activeById.TryGetValue(preference.PinnedEndpointId, out var pinned)
                ? new(DeviceSelectionOutcome.SelectedPinnedDevice, pinned, "The manually pinned endpoint is available.")
                : new(DeviceSelectionOutcome.PinnedDeviceUnavailable, null, "The manually pinned endpoint is unavailable; no replacement was guessed.");
        }

        // Probes that are not active are dropped, and repeated ids count once. Each result is the
        // active list's instance, not the probe's. Example: probes A, a and inactive B leave one
        // verified endpoint.
        Audio.AudioEndpoint[] verified = [.. probedCandidates
            .Where(candidate => activeById.ContainsKey(candidate.StableId))
            .GroupBy(candidate => candidate.StableId, StringComparer.OrdinalIgnoreCase)
            .Select(group => activeById[group.Key])];

        if (verified.Length == 1)
        {
            return new(DeviceSelectionOutcome.SelectedUniqueAutomaticCandidate, verified[0], "Exactly one active endpoint has verified live-companion evidence.");
        }

        Audio.AudioEndpoint? current = !string.IsNullOrWhiteSpace(currentEndpointId) && activeById.TryGetValue(currentEndpointId, out var activeCurrent)
            ? activeCurrent
            : null;

        // Zero and several verified candidates both fall back to the current endpoint. The outcome
        // records which case applied, or NoSafeSelection when no current endpoint is active.
        return verified.Length == 0
            ? new(current is null ? DeviceSelectionOutcome.NoSafeSelection : DeviceSelectionOutcome.KeptCurrentNoCandidate, current,
                "No verified endpoint candidate exists; the current endpoint was kept when possible.")
            : new(current is null ? DeviceSelectionOutcome.NoSafeSelection : DeviceSelectionOutcome.KeptCurrentAmbiguous, current,
                "More than one verified endpoint candidate exists; no endpoint was guessed.");
    }
}

public sealed record EndpointLifecycleResult(EndpointLifecycleOutcome Outcome, string? EndpointId = null);
