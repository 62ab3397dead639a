/*
 * Turns a JSON text string from the web page into one of three typed messages (status, device list
 * or evidence), and returns false with a null message whenever anything is off. TryParse first
 * checks the size of the text, the JSON syntax and depth, duplicate top-level names, and the
 * channel and version fields. It then sends the root object to a parser chosen by "kind". Each of
 * those parsers requires an exact set of property names and reads its fields through shared
 * helpers that keep the request id, generation and numbers within fixed ranges. No state is shared
 * between calls, so the class can be used from any thread.
 */
using System.Text.RegularExpressions;
using System.Text.Json;
using TencentAudioBridge.Host.Protocol;

namespace Quasavex.Broadcaster.App.WebMedia;

/// <summary>
/// Fail-closed parser for the closed Tencent WebMessageReceived DTO set.
/// The host parses this typed text without serializer reflection and never invents bridge facts.
/// </summary>
internal static partial class TencentAudioBridgeMessageParser
{
    /// <summary>
    /// The "channel" property must equal this text exactly, using ordinal comparison.
    /// </summary>
    internal const string Channel = "quasavex.tencent-audio-bridge";
    internal const int Version = 1;
    /// <summary>
    /// The limit counts UTF-16 characters (string.Length), not bytes, so 65536 characters is the
    /// largest text accepted.
    /// </summary>
    private const int MaximumJsonLength = 64 * 1024;
    private const int MaximumDevices = 128;
    private const int MaximumDeviceIdLength = 512;
    private const int MaximumLabelLength = 256;
    /// <summary>
    /// This is 2^53 − 1, the largest integer a JavaScript number holds exactly, so any value the
    /// page sends above it could already have lost precision.
    /// </summary>
    private const long MaximumJavaScriptSafeInteger = 9_007_199_254_740_991L;
    /// <summary>
    /// Lookup is ordinal and case-sensitive, so "ready" or any state not listed makes the whole
    /// status message fail to parse.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, TencentAudioBridgeState> States =
        new Dictionary<string, TencentAudioBridgeState>(StringComparer.Ordinal)
        {
            ["BRIDGE_READY"] = TencentAudioBridgeState.BridgeReady,
            ["STARTING"] = TencentAudioBridgeState.Starting,
            ["CAPTURING"] = TencentAudioBridgeState.Capturing,
            ["PUSH_START_ACCEPTED"] = TencentAudioBridgeState.PushStartAccepted,
            ["SWITCHING"] = TencentAudioBridgeState.Switching,
            ["STOPPING"] = TencentAudioBridgeState.Stopping,
            ["STOPPED"] = TencentAudioBridgeState.Stopped,
            ["FAILED"] = TencentAudioBridgeState.Failed,
            ["REJECTED"] = TencentAudioBridgeState.Rejected
        };

    /// <summary>
    /// As with States, a code string that is not listed here rejects the whole status message
    /// instead of mapping to a default.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, TencentAudioBridgeStatusCode> Codes =
        new Dictionary<string, TencentAudioBridgeStatusCode>(StringComparer.Ordinal)
        {
            ["OK"] = TencentAudioBridgeStatusCode.Ok,
            ["SDK_UNAVAILABLE"] = TencentAudioBridgeStatusCode.SdkUnavailable,
            ["UNSUPPORTED_RUNTIME"] = TencentAudioBridgeStatusCode.UnsupportedRuntime,
            ["INVALID_MESSAGE"] = TencentAudioBridgeStatusCode.InvalidMessage,
            ["INVALID_STATE"] = TencentAudioBridgeStatusCode.InvalidState,
            ["STALE_GENERATION"] = TencentAudioBridgeStatusCode.StaleGeneration,
            ["INVALID_DEVICE_ID"] = TencentAudioBridgeStatusCode.InvalidDeviceId,
            ["DEVICE_NOT_UNIQUE"] = TencentAudioBridgeStatusCode.DeviceNotUnique,
            ["DEVICE_ENUMERATION_FAILED"] = TencentAudioBridgeStatusCode.DeviceEnumerationFailed,
            ["MEDIA_PERMISSION_DENIED"] = TencentAudioBridgeStatusCode.MediaPermissionDenied,
            ["MEDIA_CAPTURE_FAILED"] = TencentAudioBridgeStatusCode.MediaCaptureFailed,
            ["URL_INVALID"] = TencentAudioBridgeStatusCode.UrlInvalid,
            ["URL_EXPIRED"] = TencentAudioBridgeStatusCode.UrlExpired,
            ["SDK_CAPTURE_FAILED"] = TencentAudioBridgeStatusCode.SdkCaptureFailed,
            ["SDK_PUSH_FAILED"] = TencentAudioBridgeStatusCode.SdkPushFailed,
            ["SDK_SWITCH_FAILED"] = TencentAudioBridgeStatusCode.SdkSwitchFailed,
            ["SDK_RUNTIME_ERROR"] = TencentAudioBridgeStatusCode.SdkRuntimeError,
            ["TEST_MEDIA_UNAVAILABLE"] = TencentAudioBridgeStatusCode.TestMediaUnavailable,
            ["TEST_MEDIA_FAILED"] = TencentAudioBridgeStatusCode.TestMediaFailed,
            ["STOP_FAILED"] = TencentAudioBridgeStatusCode.StopFailed,
            ["REMOTE_AUDIO_NOT_VERIFIED"] = TencentAudioBridgeStatusCode.RemoteAudioNotVerified
        };

    public static bool TryParse(string json, out TencentBridgeInbound? message)
    {
        message = null;
        // A null, empty or whitespace-only string is rejected before any parsing, as is one over
        // the length cap.
        if (string.IsNullOrWhiteSpace(json) || json.Length > MaximumJsonLength)
        {
            return false;
        }

        // Only the three exception types caught below become false; any other exception reaches
        // the caller.
        try
        {
            using JsonDocument document = JsonDocument.Parse(
                json,
                new JsonDocumentOptions { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 8 });
            JsonElement root = document.RootElement;
            // The duplicate check has to run before the HasExactProperties checks in the kind
            // parsers, because those compare only counts and would accept {a,a} as matching the
            // set {a,b}.
            if (root.ValueKind != JsonValueKind.Object || HasDuplicateProperties(root) ||
                !TryReadString(root, "channel", out string channel) || channel != Channel ||
                !TryReadInt32(root, "version", out int version) || version != Version ||
                !TryReadString(root, "kind", out string kind))
            {
                return false;
            }

            // An unknown kind gives null here, so the method returns false.
            message = kind switch
            {
                "status" => ParseStatus(root),
                "devices" => ParseDevices(root),
                "evidence" => ParseEvidence(root),
                _ => null
            };
            return message is not null;
        }
        catch (JsonException)
        {
            return false;
        }
        catch (FormatException)
        {
            return false;
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }
    }

    private static TencentBridgeStatusInbound? ParseStatus(JsonElement root)
    {
        // Status is the only kind that allows generation 0, and its request_id may be null or a
        // valid id.
        if (!HasExactProperties(root, "channel", "version", "kind", "state", "code", "request_id", "generation") ||
            !TryReadNullableRequestId(root, out string? requestId) ||
            !TryReadGeneration(root, allowZero: true, out long generation) ||
            !TryReadString(root, "state", out string state) || !States.TryGetValue(state, out TencentAudioBridgeState parsedState) ||
            !TryReadString(root, "code", out string code) || !Codes.TryGetValue(code, out TencentAudioBridgeStatusCode parsedCode))
        {
            return null;
        }

        return new TencentBridgeStatusInbound(requestId, generation, parsedState, parsedCode);
    }

    private static TencentBridgeDevicesInbound? ParseDevices(JsonElement root)
    {
        // Device lists need a non-null request id and a generation of at least 1, and they allow
        // at most 128 entries; an empty array is accepted and gives an empty list.
        if (!HasExactProperties(root, "channel", "version", "kind", "request_id", "generation", "devices") ||
            !TryReadRequiredRequestId(root, out string requestId) ||
            !TryReadGeneration(root, allowZero: false, out long generation) ||
            !root.TryGetProperty("devices", out JsonElement devices) ||
            devices.ValueKind != JsonValueKind.Array || devices.GetArrayLength() > MaximumDevices)
        {
            return null;
        }

        // One bad entry rejects the whole list, so a partial device list is never returned.
        List<TencentBrowserMicrophone> microphones = new(devices.GetArrayLength());
        HashSet<string> deviceIds = new(StringComparer.Ordinal);
        foreach (JsonElement element in devices.EnumerateArray())
        {
            // The length, blank and control-character checks run on the untrimmed label, so "  Mic
            // " passes as 7 characters and is then stored as "Mic". deviceIds.Add rejects a
            // repeated id with ordinal comparison, so "A" and "a" count as different devices.
            if (element.ValueKind != JsonValueKind.Object || HasDuplicateProperties(element) ||
                !HasExactProperties(element, "device_id", "label") ||
                !TryReadString(element, "device_id", out string deviceId) ||
                !TryReadString(element, "label", out string label) || !IsValidDeviceId(deviceId) ||
                string.IsNullOrWhiteSpace(label) || label.Length > MaximumLabelLength || label.Any(char.IsControl) ||
                !deviceIds.Add(deviceId))
            {
                return null;
            }

            microphones.Add(new TencentBrowserMicrophone(deviceId, label.Trim()));
        }

        return new TencentBridgeDevicesInbound(requestId, generation, microphones);
    }

    private static TencentBridgeEvidenceInbound? ParseEvidence(JsonElement root)
    {
        // Evidence must carry request_id as an explicit JSON null; a string id fails here, and so
        // does a missing request_id. The allowed property set is checked later by each
        // evidence-type branch.
        if (!TryReadNullableRequestId(root, out string? requestId) || requestId is not null ||
            !TryReadGeneration(root, allowZero: false, out long generation) ||
            !TryReadString(root, "evidence_type", out string evidenceType))
        {
            return null;
        }

        return evidenceType switch
        {
            "FIRST_AUDIO_FRAME" => HasExactProperties(root, "channel", "version", "kind", "evidence_type", "request_id", "generation")
                ? new TencentBridgeEvidenceInbound(requestId, generation, TencentBridgeEvidenceKind.FirstAudioFrame)
                : null,
            "PUSH_STATUS" => ParsePushStatusEvidence(root, requestId, generation),
            "STATISTICS" => ParseStatisticsEvidence(root, requestId, generation),
            _ => null
        };
    }

    private static TencentBridgeEvidenceInbound? ParsePushStatusEvidence(JsonElement root, string? requestId, long generation)
    {
        // push_status must be an Int32 between 0 and 3, and is cast straight to the enum.
        if (!HasExactProperties(root, "channel", "version", "kind", "evidence_type", "request_id", "generation", "push_status") ||
            !TryReadInt32(root, "push_status", out int status) || status is < 0 or > 3)
        {
            return null;
        }

        return new TencentBridgeEvidenceInbound(requestId, generation, TencentBridgeEvidenceKind.PushStatus, (TencentAudioBridgeConnectionStatus)status);
    }

    private static TencentBridgeEvidenceInbound? ParseStatisticsEvidence(JsonElement root, string? requestId, long generation)
    {
        // All three metric names must be present; bitrate and packets may be null, but
        // timestamp_ms may not.
        if (!HasExactProperties(root, "channel", "version", "kind", "evidence_type", "request_id", "generation",
                "timestamp_ms", "audio_bitrate_bps", "audio_packets_sent") ||
            !TryReadNonNegativeSafeInteger(root, "timestamp_ms", out long timestampMs) ||
            !TryReadNullableNonNegativeSafeInteger(root, "audio_bitrate_bps", out long? bitrate) ||
            !TryReadNullableNonNegativeSafeInteger(root, "audio_packets_sent", out long? packets))
        {
            return null;
        }

        DateTimeOffset evidenceTime;
        // A timestamp can pass the safe-integer check and still be too large for DateTimeOffset.
        // For example, 9007199254740991 ms lies far past year 9999, so FromUnixTimeMilliseconds
        // throws and the message is rejected.
        try
        {
            evidenceTime = DateTimeOffset.FromUnixTimeMilliseconds(timestampMs);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }

        // Statistics evidence has no push status of its own, so it always carries Unknown.
        return new TencentBridgeEvidenceInbound(
            requestId,
            generation,
            TencentBridgeEvidenceKind.Statistics,
            TencentAudioBridgeConnectionStatus.Unknown,
            evidenceTime,
            bitrate,
            packets);
    }

    /// <summary>
    /// Request ids are 1 to 128 characters from letters, digits, dot, underscore, colon and hyphen;
    /// RequestIdPattern is anchored at both ends (\z, so not before a final newline), so partial
    /// matches fail.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9._:-]{1,128}\z", RegexOptions.CultureInvariant)]
    private static partial Regex RequestIdPattern();

    /// <summary>
    /// Empty, blank, longer than 512 characters, containing control characters, or exactly
    /// "default" or "communications" (ordinal, so "Default" passes) are all invalid.
    /// </summary>
    internal static bool IsValidDeviceId(string? value)
        => !string.IsNullOrWhiteSpace(value) && value.Length <= MaximumDeviceIdLength
            && !string.Equals(value, "default", StringComparison.Ordinal)
            && !string.Equals(value, "communications", StringComparison.Ordinal)
            && !value.Any(char.IsControl);

    /// <summary>
    /// A missing request_id fails, while an explicit null succeeds with a null id. A string must
    /// match RequestIdPattern, so "req-1" passes and "req 1" fails on the space.
    /// </summary>
    private static bool TryReadNullableRequestId(JsonElement root, out string? requestId)
    {
        requestId = null;
        if (!root.TryGetProperty("request_id", out JsonElement element))
        {
            return false;
        }

        if (element.ValueKind == JsonValueKind.Null)
        {
            return true;
        }

        if (element.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        requestId = element.GetString();
        return requestId is not null && RequestIdPattern().IsMatch(requestId);
    }

    /// <summary>
    /// Builds on the nullable reader but turns a JSON null into failure.
    /// </summary>
    private static bool TryReadRequiredRequestId(JsonElement root, out string requestId)
    {
        requestId = string.Empty;
        if (!TryReadNullableRequestId(root, out string? parsed) || parsed is null)
        {
            return false;
        }

        requestId = parsed;
        return true;
    }

    /// <summary>
    /// allowZero only moves the lower bound, from 1 to 0. Non-integral numbers such as 1.5 fail in
    /// TryGetInt64, and anything above 2^53 − 1 fails the range check.
    /// </summary>
    private static bool TryReadGeneration(JsonElement root, bool allowZero, out long generation)
    {
        generation = 0;
        return TryReadInt64(root, "generation", out generation) && generation <= MaximumJavaScriptSafeInteger
            && (allowZero ? generation >= 0 : generation >= 1);
    }

    private static bool TryReadNonNegativeSafeInteger(JsonElement root, string propertyName, out long value)
    {
        value = 0;
        return TryReadInt64(root, propertyName, out value) && value is >= 0 and <= MaximumJavaScriptSafeInteger;
    }

    /// <summary>
    /// A missing property fails, while an explicit null succeeds with a null value. A number must
    /// be a whole Int64 from 0 to 2^53 − 1.
    /// </summary>
    private static bool TryReadNullableNonNegativeSafeInteger(JsonElement root, string propertyName, out long? value)
    {
        value = null;
        if (!root.TryGetProperty(propertyName, out JsonElement element))
        {
            // The DTO authority writes every nullable metric explicitly as JSON null.
            return false;
        }

        if (element.ValueKind == JsonValueKind.Null)
        {
            return true;
        }

        if (element.ValueKind != JsonValueKind.Number || !element.TryGetInt64(out long parsed) ||
            parsed is < 0 or > MaximumJavaScriptSafeInteger)
        {
            return false;
        }

        value = parsed;
        return true;
    }

    private static bool TryReadString(JsonElement root, string propertyName, out string value)
    {
        value = string.Empty;
        // Only a JSON string is accepted; a number or null under the same name fails instead of
        // being converted.
        if (!root.TryGetProperty(propertyName, out JsonElement element) || element.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        value = element.GetString() ?? string.Empty;
        return true;
    }

    /// <summary>
    /// The ValueKind check comes first because TryGetInt32 throws on elements that are not numbers.
    /// </summary>
    private static bool TryReadInt32(JsonElement root, string propertyName, out int value)
    {
        value = 0;
        return root.TryGetProperty(propertyName, out JsonElement element) &&
            element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out value);
    }

    private static bool TryReadInt64(JsonElement root, string propertyName, out long value)
    {
        value = 0;
        return root.TryGetProperty(propertyName, out JsonElement element) &&
            element.ValueKind == JsonValueKind.Number && element.TryGetInt64(out value);
    }

    // JsonDocument intentionally does not diagnose duplicate names. Reject them before any closed
    // envelope or device authority can be chosen from an ambiguous WebMessageReceived string.
    private static bool HasDuplicateProperties(JsonElement element)
    {
        // Names are compared with ordinal comparison, and only this object's own properties are
        // checked, not nested ones; the device loop calls this again for each entry.
        HashSet<string> names = new(StringComparer.Ordinal);
        foreach (JsonProperty property in element.EnumerateObject())
        {
            if (!names.Add(property.Name))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Succeeds only when every property name is allowed and the number of properties equals the
    /// number of allowed names. With duplicates already rejected, that means each allowed name
    /// appears exactly once; an object with fewer names fails on the count.
    /// </summary>
    private static bool HasExactProperties(JsonElement element, params string[] propertyNames)
    {
        HashSet<string> allowed = new(propertyNames, StringComparer.Ordinal);
        int count = 0;
        foreach (JsonProperty property in element.EnumerateObject())
        {
            count++;
            if (!allowed.Contains(property.Name))
            {
                return false;
            }
        }

        return count == allowed.Count;
    }
}
