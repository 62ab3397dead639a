using Quasavex.Broadcaster.App.WebMedia;
using TencentAudioBridge.Host.Protocol;

namespace Quasavex.Broadcaster.Tests.App;

public sealed class BridgeMessageTests
{
    /// <summary>
    /// Every page message must carry this channel and version 1. Parse wraps each body in it, so
    /// the cases below vary only the body.
    /// </summary>
    private const string Envelope = "\"channel\":\"quasavex.tencent-audio-bridge\",\"version\":1";

    /// <summary>
    /// A refused message comes back as null, which is what the refusal cases assert.
    /// </summary>
    private static TencentBridgeInbound? Parse(string body) =>
        TencentAudioBridgeMessageParser.TryParse("{" + Envelope + "," + body + "}", out TencentBridgeInbound? message) ? message : null;

    [Fact]
    public void Status_devices_and_evidence_messages_are_parsed()
    {
        Assert.Equal(new TencentBridgeStatusInbound("req-1", 0, TencentAudioBridgeState.BridgeReady, TencentAudioBridgeStatusCode.Ok),
            Parse("\"kind\":\"status\",\"state\":\"BRIDGE_READY\",\"code\":\"OK\",\"request_id\":\"req-1\",\"generation\":0"));

        var devices = Assert.IsType<TencentBridgeDevicesInbound>(Parse(
            "\"kind\":\"devices\",\"request_id\":\"req-2\",\"generation\":1,\"devices\":[{\"device_id\":\"d1\",\"label\":\" USB Mic \"}]"));
        // The parser trims labels, so " USB Mic " is read as "USB Mic".
        Assert.Equal([new TencentBrowserMicrophone("d1", "USB Mic")], devices.Devices);

        // push_status 2 reads as Connected; 4 is refused below.
        Assert.Equal(new TencentBridgeEvidenceInbound(null, 2, TencentBridgeEvidenceKind.PushStatus, TencentAudioBridgeConnectionStatus.Connected),
            Parse("\"kind\":\"evidence\",\"evidence_type\":\"PUSH_STATUS\",\"request_id\":null,\"generation\":2,\"push_status\":2"));
        // A null bitrate is accepted as absent. A fractional bitrate or a null packet count is
        // refused.
        Assert.Equal(new TencentBridgeEvidenceInbound(null, 2, TencentBridgeEvidenceKind.Statistics, TencentAudioBridgeConnectionStatus.Unknown,
                DateTimeOffset.FromUnixTimeMilliseconds(1000), null, 42),
            Parse("\"kind\":\"evidence\",\"evidence_type\":\"STATISTICS\",\"request_id\":null,\"generation\":2,\"timestamp_ms\":1000,\"audio_bitrate_bps\":null,\"audio_packets_sent\":42"));
        Assert.Equal(TencentBridgeEvidenceKind.FirstAudioFrame, Assert.IsType<TencentBridgeEvidenceInbound>(
            Parse("\"kind\":\"evidence\",\"evidence_type\":\"FIRST_AUDIO_FRAME\",\"request_id\":null,\"generation\":2")).EvidenceKind);
    }

    /// <summary>
    /// Each case departs from an accepted message by one of these: a repeated or extra property, an
    /// unknown state or kind, a request id with a space, an empty device list at generation 0, a
    /// "default" or repeated device id, evidence tied to a request, an unknown push status, or a
    /// fractional bitrate.
    /// </summary>
    [Theory]
    [InlineData("\"kind\":\"status\",\"state\":\"STOPPED\",\"code\":\"OK\",\"request_id\":null,\"generation\":1,\"generation\":2")]
    [InlineData("\"kind\":\"status\",\"state\":\"STOPPED\",\"code\":\"OK\",\"request_id\":null,\"generation\":1,\"extra\":true")]
    [InlineData("\"kind\":\"status\",\"state\":\"PAUSED\",\"code\":\"OK\",\"request_id\":null,\"generation\":1")]
    [InlineData("\"kind\":\"status\",\"state\":\"STOPPED\",\"code\":\"OK\",\"request_id\":\"bad id\",\"generation\":1")]
    [InlineData("\"kind\":\"devices\",\"request_id\":\"r\",\"generation\":0,\"devices\":[]")]
    [InlineData("\"kind\":\"devices\",\"request_id\":\"r\",\"generation\":1,\"devices\":[{\"device_id\":\"default\",\"label\":\"Mic\"}]")]
    [InlineData("\"kind\":\"devices\",\"request_id\":\"r\",\"generation\":1,\"devices\":[{\"device_id\":\"d\",\"label\":\"A\"},{\"device_id\":\"d\",\"label\":\"B\"}]")]
    [InlineData("\"kind\":\"evidence\",\"evidence_type\":\"FIRST_AUDIO_FRAME\",\"request_id\":\"r\",\"generation\":2")]
    [InlineData("\"kind\":\"evidence\",\"evidence_type\":\"PUSH_STATUS\",\"request_id\":null,\"generation\":2,\"push_status\":4")]
    [InlineData("\"kind\":\"evidence\",\"evidence_type\":\"STATISTICS\",\"request_id\":null,\"generation\":2,\"timestamp_ms\":1,\"audio_bitrate_bps\":1.5,\"audio_packets_sent\":null")]
    [InlineData("\"kind\":\"unknown\",\"request_id\":null,\"generation\":1")]
    public void Ambiguous_or_unknown_page_messages_are_refused(string body) => Assert.Null(Parse(body));

    [Fact]
    public void Envelope_must_name_the_bridge_channel_and_version()
    {
        Assert.False(TencentAudioBridgeMessageParser.TryParse(
            "{\"channel\":\"other\",\"version\":1,\"kind\":\"status\",\"state\":\"STOPPED\",\"code\":\"OK\",\"request_id\":null,\"generation\":1}", out _));
        Assert.False(TencentAudioBridgeMessageParser.TryParse(
            "{\"channel\":\"quasavex.tencent-audio-bridge\",\"version\":2,\"kind\":\"status\",\"state\":\"STOPPED\",\"code\":\"OK\",\"request_id\":null,\"generation\":1}", out _));
        // Text that is not JSON gives false rather than an exception.
        Assert.False(TencentAudioBridgeMessageParser.TryParse("not json", out _));
    }

    [Fact]
    public void Presentation_holds_publishing_only_while_the_push_is_still_being_established()
    {
        Assert.True(WebPushPresentationPolicy.ShouldHoldPublishing(TencentAudioBridgeState.SdkReconnecting));
        Assert.True(WebPushPresentationPolicy.ShouldHoldPublishing(TencentAudioBridgeState.Starting));
        Assert.False(WebPushPresentationPolicy.ShouldHoldPublishing(TencentAudioBridgeState.LocalSendingEvidence));
        Assert.False(WebPushPresentationPolicy.ShouldHoldPublishing(TencentAudioBridgeState.Failed));
    }

    [Fact]
    public void Sdk_asset_uses_an_external_file_only_when_asked_and_otherwise_the_bundled_copy()
    {
        // The external file is used only when the flag asks for it. Without the flag and with no
        // bundled copy, resolving throws even though the external file exists. A blank base
        // directory throws even when the external file is asked for.
        string baseDirectory = Directory.CreateTempSubdirectory("qb-sdk-").FullName;
        string external = Path.Combine(baseDirectory, "external.js");
        File.WriteAllText(external, "sdk");

        Assert.Throws<TencentWebSdkAssetException>(() => TencentWebSdkAsset.ResolvePath(baseDirectory, false, external));
        Assert.Equal(external, TencentWebSdkAsset.ResolvePath(baseDirectory, true, external));
        Assert.Throws<TencentWebSdkAssetException>(() => TencentWebSdkAsset.ResolvePath(" ", true, external));

        string bundled = Path.Combine(baseDirectory, TencentWebSdkAsset.BundledRelativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(bundled)!);
        File.WriteAllText(bundled, "sdk");
        Assert.Equal(bundled, TencentWebSdkAsset.ResolvePath(baseDirectory, false, external));
        Assert.Equal(external, TencentWebSdkAsset.ResolvePath(baseDirectory, true, external));
    }
}
