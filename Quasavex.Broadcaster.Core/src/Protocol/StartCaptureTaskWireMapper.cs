/*
 * Turns a StartCaptureTask JSON message into the core StartCaptureTask model. Parse deserializes
 * into a private wire shape, checks the type tag and epoch, and parses the expiry as strict UTC.
 * It then builds the task context and the client-push signed URL. Missing or blank fields, bad
 * timestamps, and argument or URI errors raised while building the model all surface as
 * JsonException.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Quasavex.Broadcaster.Core.Security;

namespace Quasavex.Broadcaster.Core.Protocol;

/// <summary>Maps the service StartCaptureTask snake_case JSON contract to the core model.</summary>
public static class StartCaptureTaskWireMapper {
    private const string ExpectedType = "StartCaptureTask";
    /// <summary>
    /// Allows only a zero offset written as Z, +00:00 or -00:00, and rejects other valid RFC3339
    /// offsets.
    /// </summary>
    private static readonly Regex Rfc3339UtcPattern = new(
        @"^\d{4}-\d{2}-\d{2}[Tt]\d{2}:\d{2}:\d{2}(?:\.\d+)?(?:Z|[+-]00:00)$",
        RegexOptions.CultureInvariant);

    public static StartCaptureTask Parse(string json) {
        if (string.IsNullOrWhiteSpace(json)) throw new JsonException("StartCaptureTask JSON is required.");

        // The default options match property names case-sensitively. A literal JSON null
        // deserializes to null and is rejected here.
        var wire = JsonSerializer.Deserialize<WireMessage>(json)
            ?? throw new JsonException("StartCaptureTask JSON cannot be null.");
        if (!string.Equals(wire.Type, ExpectedType, StringComparison.Ordinal))
            throw new JsonException("The control message type must be StartCaptureTask.");
        // Checked on its own because Require handles only strings. Any numeric value is accepted.
        if (wire.Epoch is null) throw new JsonException("StartCaptureTask.epoch is required.");

        var expiresAt = ParseUtcExpiry(wire.UrlExpiresAt);
        try
        {
            return new StartCaptureTask(
                new TaskContext(
                    Require(wire.TaskId, "task_id"),
                    Require(wire.LeaseId, "lease_id"),
                    wire.Epoch.Value,
                    Require(wire.SlotId, "slot_id"),
                    Require(wire.StreamName, "stream_name")),
                SignedUrlPurpose.CLIENT_PUSH,
                SensitiveUrl.FromAbsolute(Require(wire.SignedPushUrl, "signed_push_url")),
                expiresAt);
        }
        catch (JsonException)
        {
            throw;
        }
        catch (Exception exception) when (exception is ArgumentException or UriFormatException)
        {
            // Keeps the original error as the inner exception under a generic message.
            throw new JsonException("StartCaptureTask contains an invalid required field.", exception);
        }
    }

    private static string Require(string? value, string fieldName) =>
        string.IsNullOrWhiteSpace(value)
            ? throw new JsonException($"StartCaptureTask.{fieldName} is required.")
            : value;

    private static DateTimeOffset ParseUtcExpiry(string? value) {
        // TryParse receives -00:00 rewritten as +00:00, so a value ending 12:00:00-00:00 is parsed
        // as 12:00:00+00:00. The regex still tests the original text.
        var parseable = value?.EndsWith("-00:00", StringComparison.Ordinal) == true
            ? value[..^6] + "+00:00"
            : value;
        if (string.IsNullOrWhiteSpace(value) || !Rfc3339UtcPattern.IsMatch(value)
            || !DateTimeOffset.TryParse(
                parseable,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var parsed)
            || parsed.Offset != TimeSpan.Zero)
            throw new JsonException("StartCaptureTask.url_expires_at must be RFC3339 UTC.");
        return parsed.ToUniversalTime();
    }

    /// <summary>
    /// Every property is nullable, so missing fields reach the explicit checks in Parse instead of
    /// failing deserialization.
    /// </summary>
    private sealed class WireMessage {
        [JsonPropertyName("type")] public string? Type { get; init; }
        [JsonPropertyName("task_id")] public string? TaskId { get; init; }
        [JsonPropertyName("lease_id")] public string? LeaseId { get; init; }
        [JsonPropertyName("epoch")] public long? Epoch { get; init; }
        [JsonPropertyName("slot_id")] public string? SlotId { get; init; }
        [JsonPropertyName("stream_name")] public string? StreamName { get; init; }
        [JsonPropertyName("signed_push_url")] public string? SignedPushUrl { get; init; }
        [JsonPropertyName("url_expires_at")] public string? UrlExpiresAt { get; init; }
    }
}
