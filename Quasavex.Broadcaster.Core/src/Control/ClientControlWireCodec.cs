using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Quasavex.Broadcaster.Core.Protocol;
using Quasavex.Broadcaster.Core.Security;

namespace Quasavex.Broadcaster.Core.Control;

/// <summary>
/// Serializes and parses the client side of the v3 control protocol
/// without performing any network I/O.
/// </summary>
/// <remarks>
/// Inbound command parsing is fail-closed: malformed, unknown, or mismatched
/// messages are rejected with a <see cref="ClientControlProtocolException"/>.
/// </remarks>
public static class ClientControlWireCodec
{
    /// <summary>
    /// CultureInvariant keeps \d and matching independent of the current culture. Fractional
    /// seconds may have any number of digits.
    /// </summary>
    private static readonly Regex Rfc3339UtcPattern = new(
        "^\\d{4}-\\d{2}-\\d{2}[Tt]\\d{2}:\\d{2}:\\d{2}(?:\\.\\d+)?(?:Z|[+-]00:00)$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Inbound text is capped at 262,144 characters, which is 256 Ki. Anything longer is rejected
    /// before parsing.
    /// </summary>
    private const int MaximumJsonLength = 262_144;
    private const int MaximumJsonDepth = 16;

    private const string RegisterType = "ClientRegister";
    private const string RegisterAckType = "ClientRegisterAck";
    private const string CommandEnvelopeType = "ClientControlCommand";
    private const string CommandAckType = "ClientControlCommandAck";
    private const string HeartbeatType = "ClientHeartbeat";

    /// <summary>
    /// Serializes a client registration message.
    /// </summary>
    public static string SerializeRegister(ClientRegisterWire registration)
    {
        ArgumentNullException.ThrowIfNull(registration);
        return WriteJson(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("type", RegisterType);
            writer.WriteString("client_id", registration.ClientId);
            writer.WriteString("boot_id", registration.BootId);
            writer.WriteString("protocol_version", registration.ProtocolVersion);
            WriteNullableString(writer, "agent_version", registration.AgentVersion);
            writer.WriteStartObject("capabilities");
            // Ordinal key ordering makes the capabilities object byte-stable for the same set,
            // regardless of the dictionary's enumeration order.
            foreach (KeyValuePair<string, bool> capability in registration.Capabilities
                         .OrderBy(item => item.Key, StringComparer.Ordinal))
            {
                writer.WriteBoolean(capability.Key, capability.Value);
            }

            writer.WriteEndObject();
            writer.WriteEndObject();
        });
    }

    /// <summary>
    /// Parses a registration acknowledgement and binds it to the expected client.
    /// </summary>
    public static ClientRegisterAckWire ParseRegisterAck(
        string json,
        string expectedClientId)
    {
        RequireExpectedClientId(expectedClientId);
        using JsonDocument document = ParseDocument(json);
        JsonElement root = RequireRootObject(document.RootElement);
        RequireExactString(root, "type", RegisterAckType, RegisterAckType);
        string actualClientId = RequireString(root, "client_id", RegisterAckType);
        // Ordinal comparison binds the acknowledgement to this client exactly. Ids that differ
        // only by case or culture rules never match.
        if (!string.Equals(actualClientId, expectedClientId, StringComparison.Ordinal))
        {
            throw ProtocolError("register_ack_wrong_client");
        }

        RequireExactString(root, "status", "ACCEPTED", RegisterAckType);
        string connectionId = RequireString(root, "connection_id", RegisterAckType);
        DateTimeOffset serverTime = RequireUtcTimestamp(
            root,
            "server_time",
            RegisterAckType);
        int intervalSeconds = RequireInt32(
            root,
            "heartbeat_interval_seconds",
            RegisterAckType);
        // Zero or negative intervals are rejected, so a heartbeat timer built from this value
        // always has a period of at least one second.
        if (intervalSeconds < 1)
        {
            throw ProtocolError("register_ack_invalid_heartbeat_interval");
        }

        bool bootChanged = RequireBoolean(root, "boot_changed", RegisterAckType);
        bool mediaRecoveryRequired = RequireBoolean(
            root,
            "media_recovery_required",
            RegisterAckType);
        return new ClientRegisterAckWire(
            actualClientId,
            connectionId,
            serverTime,
            intervalSeconds,
            bootChanged,
            mediaRecoveryRequired);
    }

    /// <summary>
    /// Parses and binds a server-to-client command to the expected client.
    /// </summary>
    /// <param name="json">The received JSON text.</param>
    /// <param name="expectedClientId">
    /// The locally trusted authenticated client identifier.
    /// </param>
    /// <param name="timeProvider">
    /// Optional provider used only to validate that signed URLs are not stale.
    /// </param>
    /// <returns>The parsed command.</returns>
    /// <exception cref="ClientControlProtocolException">
    /// The message is malformed, unknown, mismatched, or contains an invalid task.
    /// </exception>
    public static ClientControlCommandWire ParseCommand(
        string json,
        string expectedClientId,
        TimeProvider? timeProvider = null)
    {
        RequireExpectedClientId(expectedClientId);
        using JsonDocument document = ParseDocument(json);
        JsonElement root = RequireRootObject(document.RootElement);
        RequireExactString(root, "type", CommandEnvelopeType, CommandEnvelopeType);
        string commandId = RequireString(root, "command_id", CommandEnvelopeType);
        string targetClientId = RequireString(root, "target_client_id", CommandEnvelopeType);
        // A command addressed to another client is rejected before its payload is examined, so
        // nothing from it is acted on.
        if (!string.Equals(
                targetClientId,
                expectedClientId,
                StringComparison.Ordinal))
        {
            throw ProtocolError("command_wrong_target");
        }

        DateTimeOffset issuedAt = RequireUtcTimestamp(
            root,
            "issued_at",
            CommandEnvelopeType);
        JsonElement payload = RequireObject(root, "payload", CommandEnvelopeType);
        string payloadType = RequireString(payload, "type", "payload");
        // Read the clock once, so StartCapture and RefreshSignedUrl expiries are judged against
        // the same instant. Only those payloads use it.
        DateTimeOffset now = (timeProvider ?? TimeProvider.System).GetUtcNow();
        ClientControlPayload parsedPayload = payloadType switch
        {
            "StartCaptureTask" => ParseStartCapture(payload, now),
            "StopCaptureTask" => ParseStopCapture(payload),
            "RefreshSignedUrl" => ParseRefreshSignedUrl(payload, now),
            "TaskStateSnapshot" => ParseTaskStateSnapshot(payload),
            _ => throw ProtocolError("command_payload_type_unsupported")
        };
        // The envelope constructor may apply its own checks. Its ArgumentException is mapped to a
        // protocol code so callers see one exception type for bad input.
        try
        {
            return new ClientControlCommandWire(
                commandId,
                targetClientId,
                issuedAt,
                parsedPayload);
        }
        catch (ArgumentException)
        {
            throw ProtocolError("command_envelope_invalid");
        }
    }

    /// <summary>
    /// Serializes a command acknowledgement using the v3 wire shape.
    /// </summary>
    public static string SerializeCommandAck(
        ClientControlCommandAckWire acknowledgement)
    {
        ArgumentNullException.ThrowIfNull(acknowledgement);
        ValidateCommandAck(acknowledgement);
        return WriteJson(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("type", CommandAckType);
            writer.WriteString("command_id", acknowledgement.CommandId);
            writer.WriteString("client_id", acknowledgement.ClientId);
            writer.WriteString(
                "command_type",
                FormatCommandType(acknowledgement.CommandType));
            writer.WriteString("result", FormatAckResult(acknowledgement.Result));
            writer.WriteString("task_id", acknowledgement.TaskId);
            writer.WriteString("lease_id", acknowledgement.LeaseId);
            writer.WriteNumber("epoch", acknowledgement.Epoch);
            WriteNullableString(writer, "error_code", acknowledgement.ErrorCode);
            writer.WriteString(
                "observed_at",
                FormatUtc(acknowledgement.ObservedAt));
            writer.WriteStartObject("details");
            // media_stopped is written only when set, and ValidateCommandAck has already checked
            // that it belongs to this combination of command type and result.
            if (acknowledgement.Details.MediaStopped is { } mediaStopped)
            {
                writer.WriteBoolean("media_stopped", mediaStopped);
            }

            writer.WriteEndObject();
            writer.WriteEndObject();
        });
    }

    /// <summary>
    /// Serializes a client heartbeat with sanitized push state and error text.
    /// </summary>
    public static string SerializeHeartbeat(ClientHeartbeat heartbeat)
    {
        ArgumentNullException.ThrowIfNull(heartbeat);
        ValidateHeartbeat(heartbeat);
        // Push state and last error are free text from the agent. They are sanitized before
        // serialization, and no other field is.
        string safePushState = SensitiveLogSanitizer.Sanitize(heartbeat.WebRtcPushState);
        // A null last error stays null on the wire rather than being sanitized into text.
        string? safeLastError = heartbeat.LastError is null
            ? null
            : SensitiveLogSanitizer.Sanitize(heartbeat.LastError);
        return WriteJson(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("type", HeartbeatType);
            writer.WriteString("client_id", heartbeat.ClientId);
            writer.WriteString("state", heartbeat.State.ToString());
            WriteNullableString(writer, "task_id", heartbeat.TaskId);
            WriteNullableString(writer, "lease_id", heartbeat.LeaseId);
            if (heartbeat.Epoch is long epoch)
            {
                writer.WriteNumber("epoch", epoch);
            }
            else
            {
                writer.WriteNull("epoch");
            }

            WriteNullableString(
                writer,
                "microphone_endpoint_id",
                heartbeat.EndpointId);
            WriteNullableString(
                writer,
                "microphone_display_name",
                heartbeat.EndpointDisplayName);
            writer.WriteBoolean("pcm_detected", heartbeat.PcmDetected);
            writer.WriteNumber("volume_level", heartbeat.AudioLevel);
            writer.WriteString("webrtc_push_state", safePushState);
            WriteNullableString(writer, "last_error", safeLastError);
            writer.WriteEndObject();
        });
    }

    private static ClientStartCapturePayload ParseStartCapture(
        JsonElement payload,
        DateTimeOffset now)
    {
        string taskId = RequireString(payload, "task_id", "StartCaptureTask");
        string leaseId = RequireString(payload, "lease_id", "StartCaptureTask");
        long epoch = RequireEpoch(payload, "StartCaptureTask");
        string slotId = RequireString(payload, "slot_id", "StartCaptureTask");
        string streamName = RequireString(payload, "stream_name", "StartCaptureTask");
        SensitiveUrl signedUrl = RequireSensitiveUrl(
            payload,
            "signed_push_url",
            "StartCaptureTask",
            "webrtc");
        DateTimeOffset urlExpiresAt = RequireFutureExpiry(
            payload,
            "url_expires_at",
            "StartCaptureTask",
            now);
        try
        {
            return new ClientStartCapturePayload(new StartCaptureTask(
                new TaskContext(taskId, leaseId, epoch, slotId, streamName),
                SignedUrlPurpose.CLIENT_PUSH,
                signedUrl,
                urlExpiresAt));
        }
        catch (ArgumentException)
        {
            throw ProtocolError("start_capture_invalid");
        }
    }

    private static ClientStopCapturePayload ParseStopCapture(JsonElement payload)
    {
        string taskId = RequireString(payload, "task_id", "StopCaptureTask");
        string leaseId = RequireString(payload, "lease_id", "StopCaptureTask");
        long epoch = RequireEpoch(payload, "StopCaptureTask");
        string reason = RequireString(payload, "reason", "StopCaptureTask");
        return new ClientStopCapturePayload(
            new StopCaptureTask(taskId, leaseId, epoch),
            reason);
    }

    private static ClientRefreshSignedUrlPayload ParseRefreshSignedUrl(
        JsonElement payload,
        DateTimeOffset now)
    {
        string taskId = RequireString(payload, "task_id", "RefreshSignedUrl");
        string leaseId = RequireString(payload, "lease_id", "RefreshSignedUrl");
        long epoch = RequireEpoch(payload, "RefreshSignedUrl");
        string purposeText = RequireString(payload, "purpose", "RefreshSignedUrl");
        // Purpose names must match exactly and case-sensitively.
        SignedUrlPurpose purpose = purposeText switch
        {
            "CLIENT_PUSH" => SignedUrlPurpose.CLIENT_PUSH,
            "ASR_PLAYBACK" => SignedUrlPurpose.ASR_PLAYBACK,
            "RECORDER_PLAYBACK" => SignedUrlPurpose.RECORDER_PLAYBACK,
            _ => throw ProtocolError("refresh_url_purpose_unknown")
        };
        SensitiveUrl signedUrl = RequireSensitiveUrl(
            payload,
            "signed_url",
            "RefreshSignedUrl",
            purpose == SignedUrlPurpose.CLIENT_PUSH ? "webrtc" : null);
        DateTimeOffset expiresAt = RequireFutureExpiry(
            payload,
            "url_expires_at",
            "RefreshSignedUrl",
            now);
        return new ClientRefreshSignedUrlPayload(new RefreshSignedUrl(
            taskId,
            leaseId,
            epoch,
            purpose,
            signedUrl,
            expiresAt));
    }

    private static ClientTaskStateSnapshotPayload ParseTaskStateSnapshot(
        JsonElement payload)
    {
        string taskId = RequireString(payload, "task_id", "TaskStateSnapshot");
        string leaseId = RequireString(payload, "lease_id", "TaskStateSnapshot");
        long epoch = RequireEpoch(payload, "TaskStateSnapshot");
        string streamName = RequireString(payload, "stream_name", "TaskStateSnapshot");
        string expectedStateText = RequireString(
            payload,
            "expected_state",
            "TaskStateSnapshot");
        // Unknown state and action names are rejected, never mapped to a default, so a newer
        // server value cannot be misread.
        TaskExpectedState expectedState = expectedStateText switch
        {
            "RESERVED" => TaskExpectedState.RESERVED,
            "CAPTURING" => TaskExpectedState.CAPTURING,
            "PUSHING" => TaskExpectedState.PUSHING,
            "RECONNECTING" => TaskExpectedState.RECONNECTING,
            "STOPPING" => TaskExpectedState.STOPPING,
            _ => throw ProtocolError("snapshot_expected_state_unknown")
        };
        string actionText = RequireString(
            payload,
            "media_action",
            "TaskStateSnapshot");
        MediaAction mediaAction = actionText switch
        {
            "START" => MediaAction.START,
            "KEEP_RUNNING" => MediaAction.KEEP_RUNNING,
            "STOP" => MediaAction.STOP,
            _ => throw ProtocolError("snapshot_media_action_unknown"),
        };
        try
        {
            return new ClientTaskStateSnapshotPayload(new TaskStateSnapshot(
                new TaskStateContext(taskId, leaseId, epoch, streamName),
                expectedState,
                mediaAction));
        }
        catch (ArgumentException)
        {
            throw ProtocolError("snapshot_invalid");
        }
    }

    private static JsonDocument ParseDocument(string json)
    {
        // Inbound messages are untrusted and parsed in full. Bound the complete
        // text before parsing, disable comments and trailing commas, and keep
        // structural nesting shallow enough for deterministic service use.
        if (string.IsNullOrWhiteSpace(json)
            || json.Length > MaximumJsonLength)
        {
            throw ProtocolError("json_invalid");
        }

        JsonDocument? document = null;
        try
        {
            document = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = MaximumJsonDepth
            });
            // System.Text.Json treats later duplicate object properties as
            // authoritative. Security-relevant fields must never be ambiguous,
            // so reject duplicates while the document is still untrusted.
            RejectDuplicateProperties(document.RootElement);
            return document;
        }
        catch (ClientControlProtocolException)
        {
            // A refused document is never handed to a caller's using, so it is released here.
            document?.Dispose();
            throw;
        }
        catch (JsonException exception)
        {
            throw new ClientControlProtocolException("json_invalid", exception);
        }
    }

    private static JsonElement RequireRootObject(JsonElement root)
    {
        return root.ValueKind == JsonValueKind.Object ? root : throw ProtocolError("json_root_not_object");
    }

    private static void RejectDuplicateProperties(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                HashSet<string> names = new(StringComparer.Ordinal);
                foreach (JsonProperty property in element.EnumerateObject())
                {
                    // Duplicate names are detected per object, with ordinal case-sensitive
                    // comparison. "a" and "A" in the same object are therefore both allowed.
                    if (!names.Add(property.Name))
                    {
                        throw ProtocolError("json_duplicate_property");
                    }

                    // The recursion is bounded by MaximumJsonDepth, which the parser has already
                    // enforced.
                    RejectDuplicateProperties(property.Value);
                }

                break;
            case JsonValueKind.Array:
                foreach (JsonElement item in element.EnumerateArray())
                {
                    RejectDuplicateProperties(item);
                }

                break;
        }
    }

    private static string RequireString(
        JsonElement owner,
        string propertyName,
        string messageName)
    {
        if (!owner.TryGetProperty(propertyName, out JsonElement value)
            || value.ValueKind != JsonValueKind.String)
        {
            // Error codes are built from a fixed name map, never from input, so no received text
            // leaks into the error code.
            throw ProtocolError(SafeMessageName(messageName) + "_field_invalid");
        }

        string? text = value.GetString();
        // Empty and whitespace-only strings count as missing, the same as an absent or non-string
        // field.
        if (string.IsNullOrWhiteSpace(text))
        {
            throw ProtocolError(SafeMessageName(messageName) + "_field_invalid");
        }

        return text;
    }

    private static JsonElement RequireObject(
        JsonElement owner,
        string propertyName,
        string messageName)
    {
        if (!owner.TryGetProperty(propertyName, out JsonElement value)
            || value.ValueKind != JsonValueKind.Object)
        {
            throw ProtocolError(SafeMessageName(messageName) + "_field_invalid");
        }

        return value;
    }

    private static bool RequireBoolean(
        JsonElement owner,
        string propertyName,
        string messageName)
    {
        if (!owner.TryGetProperty(propertyName, out JsonElement value)
            || value.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
        {
            throw ProtocolError(SafeMessageName(messageName) + "_field_invalid");
        }

        return value.GetBoolean();
    }

    private static int RequireInt32(
        JsonElement owner,
        string propertyName,
        string messageName)
    {
        if (!owner.TryGetProperty(propertyName, out JsonElement value)
            || value.ValueKind != JsonValueKind.Number
            || !value.TryGetInt32(out int integer))
        {
            throw ProtocolError(SafeMessageName(messageName) + "_field_invalid");
        }

        return integer;
    }

    private static long RequireEpoch(JsonElement owner, string messageName)
    {
        if (!owner.TryGetProperty("epoch", out JsonElement value)
            || value.ValueKind != JsonValueKind.Number
            || !value.TryGetInt64(out long epoch)
            || epoch < 1)
        {
            throw ProtocolError(SafeMessageName(messageName) + "_epoch_invalid");
        }

        return epoch;
    }

    private static void RequireExactString(
        JsonElement owner,
        string propertyName,
        string expected,
        string messageName)
    {
        string actual = RequireString(owner, propertyName, messageName);
        if (!string.Equals(actual, expected, StringComparison.Ordinal))
        {
            // A present string with the wrong value produces _type_invalid. It is used for both
            // the type field and status, which keeps missing and wrong distinguishable.
            throw ProtocolError(SafeMessageName(messageName) + "_type_invalid");
        }
    }

    private static DateTimeOffset RequireUtcTimestamp(
        JsonElement owner,
        string propertyName,
        string messageName)
    {
        // The project protocol is stricter than .NET's parser: inbound
        // instants must be RFC3339 with an explicit UTC offset, either Z
        // or +00:00. A -00:00 offset is normalized to +00:00 before parsing.
        string text = RequireString(owner, propertyName, messageName);
        // Strip the six characters of "-00:00" and append "+00:00", so the parser sees an explicit
        // zero offset rather than a form it may treat differently.
        string normalized = text.EndsWith("-00:00", StringComparison.Ordinal)
            ? text[..^6] + "+00:00"
            : text;

        // The pattern is tested against the raw text, so Z, +00:00 and -00:00 are the only offsets
        // accepted. The normalized copy is only what gets parsed. Example:
        // "2030-01-01T00:00:00-00:00" matches, then parses as "2030-01-01T00:00:00+00:00".
        if (!Rfc3339UtcPattern.IsMatch(text)
            || !DateTimeOffset.TryParse(
                normalized,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out DateTimeOffset timestamp)
            || timestamp.Offset != TimeSpan.Zero)
        {
            throw ProtocolError(SafeMessageName(messageName) + "_timestamp_invalid");
        }

        // The offset is already zero here. The conversion keeps the returned value in UTC form for
        // callers that compare against other UTC instants.
        return timestamp.ToUniversalTime();
    }

    private static DateTimeOffset RequireFutureExpiry(
        JsonElement owner,
        string propertyName,
        string messageName,
        DateTimeOffset now)
    {
        DateTimeOffset value = RequireUtcTimestamp(owner, propertyName, messageName);
        // An expiry equal to the current instant counts as already stale. With now at 12:00:00Z,
        // an expiry of 12:00:00Z is rejected and 12:00:01Z is accepted.
        if (value <= now)
        {
            throw ProtocolError(UrlErrorCode(messageName, "expired"));
        }

        return value;
    }

    private static SensitiveUrl RequireSensitiveUrl(
        JsonElement owner,
        string propertyName,
        string messageName,
        string? requiredScheme)
    {
        string text = RequireString(owner, propertyName, messageName);
        try
        {
            SensitiveUrl value = SensitiveUrl.FromAbsolute(text);
            // The scheme check runs on a Uri built from the revealed text. A mismatch throws a
            // protocol error, which the first catch rethrows unchanged, so it is not converted by
            // the ArgumentException handler below.
            if (requiredScheme is not null
                && !string.Equals(
                    new Uri(value.Reveal()).Scheme,
                    requiredScheme,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw ProtocolError(UrlErrorCode(messageName, "invalid"));
            }

            return value;
        }
        catch (ClientControlProtocolException)
        {
            throw;
        }
        catch (ArgumentException)
        {
            throw ProtocolError(UrlErrorCode(messageName, "invalid"));
        }
    }

    private static void ValidateCommandAck(ClientControlCommandAckWire acknowledgement)
    {
        RequireOutboundIdentifier(acknowledgement.CommandId, "ack_command_id_invalid");
        RequireOutboundIdentifier(acknowledgement.ClientId, "ack_client_id_invalid");
        RequireOutboundIdentifier(acknowledgement.TaskId, "ack_task_id_invalid");
        RequireOutboundIdentifier(acknowledgement.LeaseId, "ack_lease_id_invalid");
        // The offset must already be zero. FormatUtc would convert a non-zero offset silently, so
        // requiring zero here ensures the value sent is the value the caller holds.
        if (!Enum.IsDefined(acknowledgement.CommandType)
            || !Enum.IsDefined(acknowledgement.Result)
            || acknowledgement.Epoch < 1
            || acknowledgement.ObservedAt.Offset != TimeSpan.Zero
            || acknowledgement.Details is null)
        {
            throw ProtocolError("ack_invalid");
        }

        // Success results must carry no error code. Any other result needs a code that
        // IsSafeErrorCode accepts.
        if (acknowledgement.Result is ClientControlAckResult.ACCEPTED or ClientControlAckResult.DUPLICATE)
        {
            if (acknowledgement.ErrorCode is not null)
            {
                throw ProtocolError("ack_success_error_code_invalid");
            }
        }
        else if (!IsSafeErrorCode(acknowledgement.ErrorCode))
        {
            throw ProtocolError("ack_error_code_invalid");
        }

        // A terminal rejection never reports media state, whatever the command type.
        if (acknowledgement.Result == ClientControlAckResult.REJECTED_TERMINAL
            && acknowledgement.Details.MediaStopped is not null)
        {
            throw ProtocolError("ack_details_invalid");
        }

        // A successful or duplicate stop must positively report media_stopped = true. Null or
        // false is refused, so the server never receives an unproven stop.
        if (acknowledgement.CommandType == ClientControlCommandType.StopCaptureTask
            && acknowledgement.Result is ClientControlAckResult.ACCEPTED or ClientControlAckResult.DUPLICATE
            && acknowledgement.Details.MediaStopped is not true)
        {
            throw ProtocolError("ack_stop_proof_required");
        }

        // media_stopped is only meaningful for stop and snapshot acks. Other command types must
        // leave it unset so the details object is written empty.
        if (acknowledgement.CommandType is not (ClientControlCommandType.StopCaptureTask
                or ClientControlCommandType.TaskStateSnapshot)
            && acknowledgement.Details.MediaStopped is not null)
        {
            throw ProtocolError("ack_details_invalid");
        }
    }

    private static void ValidateHeartbeat(ClientHeartbeat heartbeat)
    {
        RequireOutboundIdentifier(heartbeat.ClientId, "heartbeat_client_id_invalid");
        // The state is written by name, an epoch follows the same at-least-1 rule as the ack, and
        // the level must be a 0..1 number because the JSON writer cannot carry NaN or infinity.
        if (!Enum.IsDefined(heartbeat.State)
            || heartbeat.Epoch is < 1
            || heartbeat.AudioLevel is not (>= 0f and <= 1f))
        {
            throw ProtocolError("heartbeat_invalid");
        }
    }

    private static bool IsSafeErrorCode(string? value)
    {
        // Error codes are limited to 128 ASCII letters, digits and _-.: characters, so outbound
        // error text cannot carry arbitrary content.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 128)
        {
            return false;
        }

        return value.All(character => char.IsAsciiLetterOrDigit(character)
            || character is '_' or '-' or '.' or ':');
    }

    private static void RequireExpectedClientId(string expectedClientId)
    {
        if (string.IsNullOrWhiteSpace(expectedClientId))
        {
            throw new ArgumentException(
                "An expected client identifier is required.",
                nameof(expectedClientId));
        }
    }

    private static void RequireOutboundIdentifier(string? value, string errorCode)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw ProtocolError(errorCode);
        }
    }

    private static ClientControlProtocolException ProtocolError(string code)
    {
        return new ClientControlProtocolException(code);
    }

    private static string SafeMessageName(string name)
    {
        // Unknown names collapse to "message", so an error code is always one of a fixed set.
        return name switch
        {
            RegisterAckType => "register_ack",
            CommandEnvelopeType => "command",
            "payload" => "payload",
            "StartCaptureTask" => "start_capture",
            "StopCaptureTask" => "stop_capture",
            "RefreshSignedUrl" => "refresh_url",
            "TaskStateSnapshot" => "snapshot",
            _ => "message",
        };
    }

    private static string UrlErrorCode(string messageName, string suffix)
    {
        return messageName switch
        {
            "StartCaptureTask" => "start_capture_url_" + suffix,
            "RefreshSignedUrl" => "refresh_url_" + suffix,
            _ => "message_url_" + suffix,
        };
    }

    private static string FormatCommandType(ClientControlCommandType commandType)
    {
        return commandType switch
        {
            ClientControlCommandType.StartCaptureTask => "StartCaptureTask",
            ClientControlCommandType.StopCaptureTask => "StopCaptureTask",
            ClientControlCommandType.RefreshSignedUrl => "RefreshSignedUrl",
            ClientControlCommandType.TaskStateSnapshot => "TaskStateSnapshot",
            _ => throw ProtocolError("ack_command_type_invalid")
        };
    }

    private static string FormatAckResult(ClientControlAckResult result)
    {
        return result switch
        {
            ClientControlAckResult.ACCEPTED => "ACCEPTED",
            ClientControlAckResult.DUPLICATE => "DUPLICATE",
            ClientControlAckResult.REJECTED_TERMINAL => "REJECTED_TERMINAL",
            _ => throw ProtocolError("ack_result_invalid")
        };
    }

    private static string FormatUtc(DateTimeOffset value)
    {
        return value.UtcDateTime.ToString(
            "O",
            System.Globalization.CultureInfo.InvariantCulture);
    }

    private static void WriteNullableString(
        Utf8JsonWriter writer,
        string propertyName,
        string? value)
    {
        if (value is null)
        {
            writer.WriteNull(propertyName);
        }
        else
        {
            writer.WriteString(propertyName, value);
        }
    }

    private static string WriteJson(Action<Utf8JsonWriter> write)
    {
        using MemoryStream stream = new();
        // The writer must be disposed, and so flushed, before the stream is read. Otherwise
        // buffered output would be missing from the result.
        using (Utf8JsonWriter writer = new(stream))
        {
            write(writer);
        }

        // The writer emits UTF-8, so decoding the full buffer gives the exact JSON text.
        return Encoding.UTF8.GetString(stream.ToArray());
    }
}
