// STAND-IN: plays the browser bridge page as it runs in WebView2 (bridge.js over the TXLivePusher SDK
// and the Tencent cloud behind it), which cannot run here. It implements the host's page seam for runs
// and tests, and computes every answer from the commands it gets; it pushes no audio anywhere.
using System.Text.Json;
using Quasavex.Broadcaster.App.WebMedia;

namespace Quasavex.Broadcaster.Stubs;

internal sealed class TencentBridgePageStandIn(IReadOnlyList<TencentBrowserMicrophone> microphones, TimeProvider? clock = null)
    : ITencentAudioBridgePage
{
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    private long _generation;
    private long _packetsSent;

    public event EventHandler<string>? MessageReceived;

    /// <summary>False makes the page swallow every command, as a hung page would.</summary>
    internal bool Answers { get; set; } = true;
    internal string? ContentDirectory { get; private set; }
    internal string? SdkScript { get; private set; }
    internal string? ActiveDeviceId { get; private set; }
    internal string? SignedUrl { get; private set; }
    internal string? TestMediaPath { get; private set; }

    public Task LoadAsync(string bridgeContentDirectory, string sdkScript, CancellationToken cancellationToken)
    {
        (ContentDirectory, SdkScript) = (bridgeContentDirectory, sdkScript);
        return Task.CompletedTask;
    }

    public void PostMessage(string json)
    {
        if (!Answers)
        {
            return;
        }

        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement command = document.RootElement;
        string requestId = command.GetProperty("request_id").GetString()!;
        long generation = command.GetProperty("generation").GetInt64();
        string name = command.GetProperty("command").GetString()!;
        if (name == "LIST_MICROPHONES")
        {
            Send(new() { ["kind"] = "devices", ["request_id"] = requestId, ["generation"] = generation,
                ["devices"] = microphones.Select(mic => new Dictionary<string, string> { ["device_id"] = mic.DeviceId, ["label"] = mic.Label }) });
            return;
        }

        string? deviceId = command.TryGetProperty("device_id", out JsonElement device) ? device.GetString() : null;
        string? signedUrl = command.TryGetProperty("signed_url", out JsonElement url) ? url.GetString() : null;
        long? expiresAtMs = command.TryGetProperty("url_expires_at_ms", out JsonElement expiry) ? expiry.GetInt64() : null;
        // A start may open a newer generation; every other command must name the current one.
        string? refusal = (name == "START" ? generation < _generation : generation != _generation) ? "STALE_GENERATION"
            : deviceId is not null && microphones.All(mic => mic.DeviceId != deviceId) ? "INVALID_DEVICE_ID"
            : signedUrl is not null && !signedUrl.StartsWith("webrtc://", StringComparison.Ordinal) ? "URL_INVALID"
            : expiresAtMs <= _clock.GetUtcNow().ToUnixTimeMilliseconds() ? "URL_EXPIRED"
            : null;
        if (refusal is not null)
        {
            Status(requestId, generation, "REJECTED", refusal);
            return;
        }

        _generation = generation;
        ActiveDeviceId = deviceId ?? ActiveDeviceId;
        SignedUrl = signedUrl ?? SignedUrl;
        switch (name)
        {
            case "START":
                TestMediaPath = command.TryGetProperty("test_media_path", out JsonElement media) ? media.GetString() : null;
                Status(requestId, generation, "PUSH_START_ACCEPTED", "OK");
                Evidence(generation, "FIRST_AUDIO_FRAME", []);
                Connect(generation);
                break;
            case "REFRESH_SIGNED_URL":
                // The SDK reconnects with the new URL.
                Status(requestId, generation, "CAPTURING", "OK");
                Connect(generation);
                break;
            case "STOP":
                ActiveDeviceId = SignedUrl = null;
                Status(requestId, generation, "STOPPED", "OK");
                break;
            default:
                Status(requestId, generation, "CAPTURING", "OK");
                break;
        }
    }

    private void Connect(long generation)
    {
        EmitPushStatus(generation, 1);
        EmitPushStatus(generation, 2);
        _packetsSent += 50;
        Evidence(generation, "STATISTICS", new() { ["timestamp_ms"] = _clock.GetUtcNow().ToUnixTimeMilliseconds(), ["audio_bitrate_bps"] = 64_000, ["audio_packets_sent"] = _packetsSent });
    }

    /// <summary>What the SDK's push-status callback would report, for any generation.</summary>
    internal void EmitPushStatus(long generation, int status) => Evidence(generation, "PUSH_STATUS", new() { ["push_status"] = status });

    private void Status(string requestId, long generation, string state, string code) =>
        Send(new() { ["kind"] = "status", ["state"] = state, ["code"] = code, ["request_id"] = requestId, ["generation"] = generation });

    private void Evidence(long generation, string type, Dictionary<string, object?> fields) =>
        Send(new(fields) { ["kind"] = "evidence", ["evidence_type"] = type, ["request_id"] = null, ["generation"] = generation });

    private void Send(Dictionary<string, object?> message)
    {
        message["channel"] = TencentAudioBridgeMessageParser.Channel;
        message["version"] = TencentAudioBridgeMessageParser.Version;
        MessageReceived?.Invoke(this, JsonSerializer.Serialize(message));
    }
}
