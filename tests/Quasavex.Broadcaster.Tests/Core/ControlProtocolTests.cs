using System.Text.Json;
using Quasavex.Broadcaster.Core.Control;
using Quasavex.Broadcaster.Core.Protocol;
using Quasavex.Broadcaster.Core.Security;

namespace Quasavex.Broadcaster.Tests.Core;

public sealed class ControlProtocolTests
{
    private const string Client = "client-1";
    /// <summary>
    /// Far enough ahead that expiry checks against the real clock pass.
    /// </summary>
    private const string Future = "2099-01-01T00:00:00Z";

    private static string Command(string payload, string target = Client, string issuedAt = "2030-01-01T00:00:00Z") =>
        $$"""{"type":"ClientControlCommand","command_id":"cmd-1","target_client_id":"{{target}}","issued_at":"{{issuedAt}}","payload":{{payload}}}""";

    private static string StartPayload(string url = "webrtc://push.example.com/live/s1?txSecret=abc", string expires = Future) =>
        $$"""{"type":"StartCaptureTask","task_id":"t1","lease_id":"l1","epoch":3,"slot_id":"slot","stream_name":"s1","signed_push_url":"{{url}}","url_expires_at":"{{expires}}"}""";

    /// <summary>
    /// Returns the machine-readable code of the refusal, not its message.
    /// </summary>
    private static string ProtocolCode(Action action) => Assert.Throws<ClientControlProtocolException>(action).Code;

    [Fact]
    public void Register_round_trip_binds_to_this_client()
    {
        string json = ClientControlWireCodec.SerializeRegister(new ClientRegisterWire(
            Client, "boot-1", "3", null, new Dictionary<string, bool> { ["z"] = true, ["a"] = false }));
        // Capabilities are written in key order, "a" before "z", whatever the insertion order. A
        // null agent version is written, not omitted.
        Assert.Equal("""{"type":"ClientRegister","client_id":"client-1","boot_id":"boot-1","protocol_version":"3","agent_version":null,"capabilities":{"a":false,"z":true}}""", json);

        // A "-00:00" offset is accepted as UTC.
        const string ack = """{"type":"ClientRegisterAck","client_id":"client-1","status":"ACCEPTED","connection_id":"c9","server_time":"2030-01-01T00:00:00-00:00","heartbeat_interval_seconds":15,"boot_changed":true,"media_recovery_required":false}""";
        ClientRegisterAckWire parsed = ClientControlWireCodec.ParseRegisterAck(ack, Client);
        Assert.Equal(new ClientRegisterAckWire(Client, "c9", new DateTimeOffset(2030, 1, 1, 0, 0, 0, TimeSpan.Zero), 15, true, false), parsed);

        Assert.Equal("register_ack_wrong_client", ProtocolCode(() => ClientControlWireCodec.ParseRegisterAck(ack, "client-2")));
        // The only "15" in the ack is the heartbeat interval, so this sets it to 0.
        Assert.Equal("register_ack_invalid_heartbeat_interval", ProtocolCode(() =>
            ClientControlWireCodec.ParseRegisterAck(ack.Replace("15", "0"), Client)));
        // A status other than ACCEPTED is refused under the type code.
        Assert.Equal("register_ack_type_invalid", ProtocolCode(() =>
            ClientControlWireCodec.ParseRegisterAck(ack.Replace("ACCEPTED", "REJECTED"), Client)));
    }

    [Fact]
    public void Every_command_payload_is_parsed_into_its_protocol_record()
    {
        ClientControlCommandWire start = ClientControlWireCodec.ParseCommand(Command(StartPayload()), Client);
        StartCaptureTask task = Assert.IsType<ClientStartCapturePayload>(start.Payload).Command;
        Assert.Equal((ClientControlCommandType.StartCaptureTask, "t1", "l1", 3L), (start.CommandType, start.TaskId, start.LeaseId, start.Epoch));
        Assert.Equal("webrtc://push.example.com/live/s1?txSecret=abc", task.SignedPushUrl.Reveal());
        Assert.Equal("slot", task.Context.SlotId);

        var stop = Assert.IsType<ClientStopCapturePayload>(ClientControlWireCodec.ParseCommand(Command(
            """{"type":"StopCaptureTask","task_id":"t1","lease_id":"l1","epoch":3,"reason":"OPERATOR"}"""), Client).Payload);
        Assert.Equal((new StopCaptureTask("t1", "l1", 3), "OPERATOR"), (stop.Command, stop.Reason));

        var refresh = Assert.IsType<ClientRefreshSignedUrlPayload>(ClientControlWireCodec.ParseCommand(Command(
            $$"""{"type":"RefreshSignedUrl","task_id":"t1","lease_id":"l1","epoch":4,"purpose":"ASR_PLAYBACK","signed_url":"https://play.example.com/x","url_expires_at":"{{Future}}"}"""), Client).Payload);
        Assert.Equal((SignedUrlPurpose.ASR_PLAYBACK, 4L), (refresh.Command.Purpose, refresh.Epoch));

        var snapshot = Assert.IsType<ClientTaskStateSnapshotPayload>(ClientControlWireCodec.ParseCommand(Command(
            """{"type":"TaskStateSnapshot","task_id":"t1","lease_id":"l1","epoch":3,"stream_name":"s1","expected_state":"PUSHING","media_action":"KEEP_RUNNING"}"""), Client).Payload);
        Assert.Equal(new TaskStateSnapshot(new TaskStateContext("t1", "l1", 3, "s1"), TaskExpectedState.PUSHING, MediaAction.KEEP_RUNNING), snapshot.Snapshot);
    }

    [Fact]
    public void Inbound_commands_fail_closed()
    {
        // The clock is pinned to the exact expiry instant below, so an expiry equal to now counts
        // as expired.
        var now = new FixedTime(DateTimeOffset.Parse("2030-06-01T12:00:00Z"));
        Assert.Equal("command_wrong_target", ProtocolCode(() => ClientControlWireCodec.ParseCommand(Command(StartPayload(), target: "other"), Client)));
        Assert.Equal("start_capture_url_expired", ProtocolCode(() =>
            ClientControlWireCodec.ParseCommand(Command(StartPayload(expires: "2030-06-01T12:00:00Z")), Client, now)));
        Assert.Equal("start_capture_url_invalid", ProtocolCode(() =>
            ClientControlWireCodec.ParseCommand(Command(StartPayload(url: "rtmp://push.example.com/live/s1")), Client)));
        // A repeated key is refused rather than one of its values being picked.
        Assert.Equal("json_duplicate_property", ProtocolCode(() =>
            ClientControlWireCodec.ParseCommand(Command(StartPayload().Replace("\"epoch\":3", "\"epoch\":3,\"epoch\":4")), Client)));
        // The same instant with a non-zero offset is refused. Only a UTC offset passes.
        Assert.Equal("command_timestamp_invalid", ProtocolCode(() =>
            ClientControlWireCodec.ParseCommand(Command(StartPayload(), issuedAt: "2030-01-01T08:00:00+08:00"), Client)));
        Assert.Equal("start_capture_epoch_invalid", ProtocolCode(() =>
            ClientControlWireCodec.ParseCommand(Command(StartPayload().Replace("\"epoch\":3", "\"epoch\":0")), Client)));
        Assert.Equal("command_payload_type_unsupported", ProtocolCode(() =>
            ClientControlWireCodec.ParseCommand(Command("""{"type":"Reboot"}"""), Client)));
        // Purpose names are matched case-sensitively, so the lower-case name is unknown.
        Assert.Equal("refresh_url_purpose_unknown", ProtocolCode(() => ClientControlWireCodec.ParseCommand(Command(
            $$"""{"type":"RefreshSignedUrl","task_id":"t1","lease_id":"l1","epoch":4,"purpose":"client_push","signed_url":"webrtc://h/x","url_expires_at":"{{Future}}"}"""), Client)));
        Assert.Equal("snapshot_media_action_unknown", ProtocolCode(() => ClientControlWireCodec.ParseCommand(Command(
            """{"type":"TaskStateSnapshot","task_id":"t1","lease_id":"l1","epoch":3,"stream_name":"s1","expected_state":"PUSHING","media_action":"PAUSE"}"""), Client)));
        Assert.Equal("json_invalid", ProtocolCode(() => ClientControlWireCodec.ParseCommand("{\"type\":", Client)));
        Assert.Equal("json_root_not_object", ProtocolCode(() => ClientControlWireCodec.ParseCommand("[]", Client)));
    }

    [Fact]
    public void Command_ack_is_written_from_the_dispatch_result()
    {
        ClientControlCommandWire stop = ClientControlWireCodec.ParseCommand(Command(
            """{"type":"StopCaptureTask","task_id":"t1","lease_id":"l1","epoch":3,"reason":"OPERATOR"}"""), Client);
        var observedAt = new DateTimeOffset(2030, 1, 1, 0, 0, 5, TimeSpan.Zero);

        string accepted = ClientControlWireCodec.SerializeCommandAck(Ack(stop, new ClientCommandDispatchResult(ClientCommandDispatchDisposition.Accepted, MediaStopped: true), observedAt));
        // observed_at is written as UTC with seven fractional digits.
        Assert.Equal("""{"type":"ClientControlCommandAck","command_id":"cmd-1","client_id":"client-1","command_type":"StopCaptureTask","result":"ACCEPTED","task_id":"t1","lease_id":"l1","epoch":3,"error_code":null,"observed_at":"2030-01-01T00:00:05.0000000Z","details":{"media_stopped":true}}""", accepted);

        string rejected = ClientControlWireCodec.SerializeCommandAck(Ack(stop, ClientCommandDispatchResult.Reject("LEASE_MISMATCH"), observedAt));
        Assert.Contains("\"result\":\"REJECTED_TERMINAL\"", rejected);
        Assert.Contains("\"error_code\":\"LEASE_MISMATCH\"", rejected);
    }

    [Fact]
    public void Ack_proof_rules_refuse_unproven_or_inconsistent_acks()
    {
        ClientControlCommandWire stop = ClientControlWireCodec.ParseCommand(Command(
            """{"type":"StopCaptureTask","task_id":"t1","lease_id":"l1","epoch":3,"reason":"OPERATOR"}"""), Client);
        ClientControlCommandWire start = ClientControlWireCodec.ParseCommand(Command(StartPayload()), Client);
        DateTimeOffset now = DateTimeOffset.UnixEpoch;

        // A duplicate stop ack must still prove the media stopped.
        Assert.Equal("ack_stop_proof_required", ProtocolCode(() => ClientControlWireCodec.SerializeCommandAck(
            Ack(stop, new ClientCommandDispatchResult(ClientCommandDispatchDisposition.Duplicate, MediaStopped: false), now))));
        // media_stopped is valid only on stop acks.
        Assert.Equal("ack_details_invalid", ProtocolCode(() => ClientControlWireCodec.SerializeCommandAck(
            Ack(start, new ClientCommandDispatchResult(ClientCommandDispatchDisposition.Accepted, MediaStopped: true), now))));
        Assert.Equal("ack_success_error_code_invalid", ProtocolCode(() => ClientControlWireCodec.SerializeCommandAck(
            Ack(start, new ClientCommandDispatchResult(ClientCommandDispatchDisposition.Accepted, "X"), now))));
        // Error codes are refused when they contain spaces or punctuation.
        Assert.Equal("ack_error_code_invalid", ProtocolCode(() => ClientControlWireCodec.SerializeCommandAck(
            Ack(start, ClientCommandDispatchResult.Reject("bad code!"), now))));
        // An observed time with a non-zero offset is refused.
        Assert.Equal("ack_invalid", ProtocolCode(() => ClientControlWireCodec.SerializeCommandAck(
            Ack(start, new ClientCommandDispatchResult(ClientCommandDispatchDisposition.Accepted), now.ToOffset(TimeSpan.FromHours(8))))));

        // A retry is not acknowledged, so the command can be handled again. A rejection is final
        // and is acked. A blank code is refused.
        Assert.False(ClientCommandDispatchResult.Retry("BUSY").ShouldAcknowledge);
        Assert.True(ClientCommandDispatchResult.Reject("GONE").ShouldAcknowledge);
        Assert.Throws<ArgumentException>(() => ClientCommandDispatchResult.Retry(" "));
    }

    [Fact]
    public void Heartbeat_is_sanitized_and_validated()
    {
        var heartbeat = new ClientHeartbeat(BroadcasterState.PUSHING, Client, "t1", "l1", 3, "ep-1", "USB Mic", true, 0.5f,
            "pushing to webrtc://push.example.com/live/s1?txSecret=abc", null);
        using JsonDocument document = JsonDocument.Parse(ClientControlWireCodec.SerializeHeartbeat(heartbeat));
        JsonElement root = document.RootElement;
        Assert.Equal("PUSHING", root.GetProperty("state").GetString());
        Assert.Equal("USB Mic", root.GetProperty("microphone_display_name").GetString());
        // A signed URL inside free text is replaced, so its query secret is not sent.
        Assert.Equal("pushing to [REDACTED_SIGNED_URL]", root.GetProperty("webrtc_push_state").GetString());
        // A null last error is written as JSON null rather than omitted.
        Assert.Equal(JsonValueKind.Null, root.GetProperty("last_error").ValueKind);

        Assert.Equal("heartbeat_client_id_invalid", ProtocolCode(() => ClientControlWireCodec.SerializeHeartbeat(heartbeat with { ClientId = " " })));
        Assert.Equal("heartbeat_invalid", ProtocolCode(() => ClientControlWireCodec.SerializeHeartbeat(heartbeat with { AudioLevel = float.NaN })));
        Assert.Equal("heartbeat_invalid", ProtocolCode(() => ClientControlWireCodec.SerializeHeartbeat(heartbeat with { Epoch = 0 })));
    }

    [Fact]
    public void Start_capture_wire_mapper_parses_the_service_contract()
    {
        // This mapper accepts "-00:00" and defaults the purpose to CLIENT_PUSH. It throws
        // JsonException, not the protocol exception.
        StartCaptureTask task = StartCaptureTaskWireMapper.Parse(StartPayload(expires: "2030-01-01T10:00:00-00:00"));
        Assert.Equal(new TaskContext("t1", "l1", 3, "slot", "s1"), task.Context);
        Assert.Equal(new DateTimeOffset(2030, 1, 1, 10, 0, 0, TimeSpan.Zero), task.UrlExpiresAt);
        Assert.Equal(SignedUrlPurpose.CLIENT_PUSH, task.Purpose);

        Assert.Throws<JsonException>(() => StartCaptureTaskWireMapper.Parse(StartPayload(expires: "2030-01-01T10:00:00+01:00")));
        Assert.Throws<JsonException>(() => StartCaptureTaskWireMapper.Parse(StartPayload().Replace("\"slot\"", "\" \"")));
        Assert.Throws<JsonException>(() => StartCaptureTaskWireMapper.Parse(StartPayload().Replace("StartCaptureTask", "StopCaptureTask")));
        Assert.Throws<JsonException>(() => StartCaptureTaskWireMapper.Parse("null"));
    }

    [Fact]
    public void Protocol_records_enforce_their_own_rules()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => new TaskContext("t", "l", 0, "s", "n"));
        Assert.Throws<ArgumentException>(() => new TaskContext("t", " ", 1, "s", "n"));
        var context = new TaskContext("t", "l", 2, "slot-a", "n");
        // The epoch is outside media identity, but the stream name is part of it.
        Assert.True(context.HasSameMediaIdentity(context.WithEpoch(5)));
        Assert.False(context.HasSameMediaIdentity(new TaskContext("t", "l", 2, "slot-a", "other")));
        // A state context ignores the slot but requires the same epoch.
        Assert.True(new TaskStateContext("t", "l", 2, "n").Matches(new TaskContext("t", "l", 2, "slot-b", "n")));
        Assert.False(new TaskStateContext("t", "l", 3, "n").Matches(context));

        // Control characters in identifiers are refused.
        Assert.Throws<ArgumentException>(() => new ClientSessionIdentity("t\n1", "l", 1, ClientSessionTaskState.Active));
        Assert.Throws<ArgumentOutOfRangeException>(() => new ClientSessionIdentity("t", "l", 0, ClientSessionTaskState.Active));

        var payload = new ClientStopCapturePayload(new StopCaptureTask("t", "l", 1), "DONE");
        // The command record itself refuses a non-UTC issue time, independent of the codec.
        Assert.Throws<ArgumentException>(() => new ClientControlCommandWire("c", "client", DateTimeOffset.Parse("2030-01-01T08:00:00+08:00"), payload));
        Assert.Throws<ArgumentException>(() => new ClientControlCommandWire(" ", "client", DateTimeOffset.UnixEpoch, payload));

        // A duplicate is terminal success. An applied result is not terminal until its effect is
        // confirmed.
        Assert.True(new ProtocolApplyResult(ProtocolApplyOutcome.Duplicate, "again").IsTerminalSuccess);
        Assert.False(new ProtocolApplyResult(ProtocolApplyOutcome.Applied, "pending", EffectConfirmed: false).IsTerminalSuccess);
        Assert.False(new ProtocolApplyResult(ProtocolApplyOutcome.RejectedOldEpoch, "old").IsApplied);
    }

    /// <summary>
    /// Anything other than Accepted or Duplicate is acked as REJECTED_TERMINAL.
    /// </summary>
    private static ClientControlCommandAckWire Ack(ClientControlCommandWire command, ClientCommandDispatchResult result, DateTimeOffset observedAt) => new(
        command.CommandId, Client, command.CommandType,
        result.Disposition switch
        {
            ClientCommandDispatchDisposition.Accepted => ClientControlAckResult.ACCEPTED,
            ClientCommandDispatchDisposition.Duplicate => ClientControlAckResult.DUPLICATE,
            _ => ClientControlAckResult.REJECTED_TERMINAL
        },
        command.TaskId, command.LeaseId, command.Epoch, result.ErrorCode, observedAt,
        new ClientControlCommandAckDetails(result.MediaStopped));

    private sealed class FixedTime(DateTimeOffset now) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => now;
    }
}
