using System.Security.Cryptography;
using System.Text;
using Quasavex.Broadcaster.App.WebMedia;
using Quasavex.Broadcaster.Core.Abstractions;
using Quasavex.Broadcaster.Core.Protocol;
using Quasavex.Broadcaster.Core.Security;
using Quasavex.Broadcaster.Stubs;

namespace Quasavex.Broadcaster.Tests.App;

public sealed class WebPublishingTests
{
    private const string Sdk = "/* TXLivePusher */";
    private static readonly string SdkSha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Sdk)));
    private static readonly TencentBrowserMicrophone UsbMic = new("d1", "USB Mic");
    private static readonly TencentBrowserMicrophone Headset = new("d2", "Headset");
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own directory and state list.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("qb-bridge-").FullName;
    private readonly List<PublisherState> _states = [];
    /// <summary>
    /// The publisher reads this field through a callback on every call, so reassigning it changes
    /// what the next start or switch uses.
    /// </summary>
    private TencentBrowserMicrophone? _selected = UsbMic;

    private (TencentWebViewAudioPublisher Publisher, TencentAudioBridgeHost Host) Create(
        TencentBridgePageStandIn page, string? sha256 = null, TimeSpan? timeout = null)
    {
        string sdkPath = Path.Combine(_directory, "sdk.js");
        File.WriteAllText(sdkPath, Sdk);
        var host = new TencentAudioBridgeHost(new TencentAudioBridgeHostOptions(_directory, sdkPath, sha256 ?? SdkSha256, timeout, "tone.wav"), page);
        var publisher = new TencentWebViewAudioPublisher(host, new InlineDispatcher(), () => _selected);
        publisher.StateChanged += (_, args) => _states.Add(args.State);
        return (publisher, host);
    }

    private static PublishSession Session(long generation, string url = "webrtc://push.example.com/live/s1?txSecret=a") => new(
        new TaskContext("t1", "l1", 1, "slot", "s1"), SensitiveUrl.FromAbsolute(url), DateTimeOffset.UtcNow.AddMinutes(10), generation);

    private static RefreshSignedUrl Refresh(string url) => new(
        "t1", "l1", 1, SignedUrlPurpose.CLIENT_PUSH, SensitiveUrl.FromAbsolute(url), DateTimeOffset.UtcNow.AddMinutes(20));

    [Fact]
    public async Task Publisher_starts_refreshes_switches_and_stops_through_the_bridge_host()
    {
        var page = new TencentBridgePageStandIn([UsbMic, Headset]);
        (TencentWebViewAudioPublisher publisher, TencentAudioBridgeHost host) = Create(page);
        Assert.Equal([UsbMic, Headset], await host.ListMicrophonesAsync(default));
        Assert.Equal((_directory, Sdk), (page.ContentDirectory, page.SdkScript));

        await publisher.StartAsync(Session(1), default);
        // Start reports Connecting before Publishing. The device, URL and test media all reach the
        // page.
        Assert.Equal([PublisherState.Connecting, PublisherState.Publishing], _states);
        Assert.Equal(("d1", "webrtc://push.example.com/live/s1?txSecret=a", "tone.wav"), (page.ActiveDeviceId, page.SignedUrl, page.TestMediaPath));
        Assert.Equal(new TencentAudioBridgeEvidence(1, true), host.Evidence);

        // This status for the live generation drops the publisher to Reconnecting and clears the
        // connected evidence.
        page.EmitPushStatus(1, 3);
        Assert.Equal((PublisherState.Reconnecting, false), (publisher.State, host.Evidence.HasConnectedLocalSendEvidence));
        // A refresh while reconnecting pushes the new URL to the page and returns the publisher to
        // Publishing.
        await publisher.UpdateSignedUrlAsync(Refresh("webrtc://push.example.com/live/s1?txSecret=b"), default);
        Assert.Equal("webrtc://push.example.com/live/s1?txSecret=b", page.SignedUrl);
        Assert.Equal(PublisherState.Publishing, publisher.State);
        // A refresh while publishing reaches the page too, so a later reconnect never uses the old URL.
        await publisher.UpdateSignedUrlAsync(Refresh("webrtc://push.example.com/live/s1?txSecret=c"), default);
        Assert.Equal(("webrtc://push.example.com/live/s1?txSecret=c", PublisherState.Publishing), (page.SignedUrl, publisher.State));

        _selected = Headset;
        await publisher.SwitchToSelectedMicrophoneAsync(default);
        Assert.Equal(("d2", "d2", PublisherState.Publishing), (page.ActiveDeviceId, publisher.ActiveBrowserDeviceId, publisher.State));

        await publisher.StopAsync(default);
        // Stop clears the active device on both the page and the publisher.
        Assert.Equal((PublisherState.Stopped, null, null), (publisher.State, page.ActiveDeviceId, publisher.ActiveBrowserDeviceId));
    }

    [Fact]
    public async Task A_refused_start_fails_and_clears_the_session()
    {
        var page = new TencentBridgePageStandIn([UsbMic]);
        (TencentWebViewAudioPublisher publisher, _) = Create(page);
        // The page does not offer this device, so the page refuses the start.
        _selected = Headset;
        Assert.Equal(TencentAudioBridgeStatusCode.InvalidDeviceId,
            (await Assert.ThrowsAsync<TencentAudioBridgeException>(() => publisher.StartAsync(Session(1), default))).Code);
        Assert.Equal((PublisherState.Faulted, null), (publisher.State, publisher.ActiveBrowserDeviceId));

        // The cleared session lets a new generation start; a page whose clock is past the expiry refuses the URL.
        var latePage = new TencentBridgePageStandIn([UsbMic], new ShiftedTime(TimeSpan.FromHours(1)));
        (TencentWebViewAudioPublisher latePublisher, _) = Create(latePage);
        _selected = UsbMic;
        Assert.Equal(TencentAudioBridgeStatusCode.UrlExpired,
            (await Assert.ThrowsAsync<TencentAudioBridgeException>(() => latePublisher.StartAsync(Session(2), default))).Code);
        // After the refused start, the same publisher takes a new generation.
        await publisher.StartAsync(Session(2), default);
        Assert.Equal(PublisherState.Publishing, publisher.State);
        // A non-webrtc push URL is refused even while a session is publishing.
        Assert.Equal(TencentAudioBridgeStatusCode.UrlInvalid, (await Assert.ThrowsAsync<TencentAudioBridgeException>(
            () => publisher.StartAsync(Session(2, "rtmp://push.example.com/live/s1"), default))).Code);
    }

    [Fact]
    public async Task Events_of_an_older_generation_change_nothing()
    {
        var page = new TencentBridgePageStandIn([UsbMic]);
        (TencentWebViewAudioPublisher publisher, TencentAudioBridgeHost host) = Create(page);
        await publisher.StartAsync(Session(1), default);
        await publisher.StopAsync(default);
        await publisher.StartAsync(Session(2), default);
        // Cleared so that only the effects of the stale events below would show.
        _states.Clear();

        // Generation 1 is no longer active, so neither the state nor the evidence moves.
        page.EmitPushStatus(1, 3);
        page.EmitPushStatus(1, 0);
        Assert.Empty(_states);
        Assert.Equal(new TencentAudioBridgeEvidence(2, true), host.Evidence);
    }

    [Fact]
    public async Task A_silent_page_fails_the_call_within_the_command_timeout()
    {
        // The page never answers, so the 100 ms command timeout surfaces as TimeoutException and
        // leaves the publisher Faulted.
        var page = new TencentBridgePageStandIn([UsbMic]) { Answers = false };
        (TencentWebViewAudioPublisher publisher, _) = Create(page, timeout: TimeSpan.FromMilliseconds(100));
        await Assert.ThrowsAsync<TimeoutException>(() => publisher.StartAsync(Session(1), default));
        Assert.Equal(PublisherState.Faulted, publisher.State);
    }

    [Fact]
    public async Task An_unapproved_sdk_leaves_the_bridge_unavailable()
    {
        var page = new TencentBridgePageStandIn([UsbMic]);
        (TencentWebViewAudioPublisher publisher, TencentAudioBridgeHost host) = Create(page, sha256: new string('0', 64));
        var faults = new List<string>();
        publisher.Faulted += (_, args) => faults.Add(args.Exception.Message);

        // With the digest refused, start fails as SdkUnavailable. The Faulted event carries the
        // code, later calls still fail, and the script never reaches the page.
        Assert.Equal(TencentAudioBridgeStatusCode.SdkUnavailable,
            (await Assert.ThrowsAsync<TencentAudioBridgeException>(() => publisher.StartAsync(Session(1), default))).Code);
        Assert.Equal(["TENCENT_WEB_HOST_SdkUnavailable"], faults);
        await Assert.ThrowsAsync<TencentAudioBridgeException>(() => host.ListMicrophonesAsync(default));
        Assert.Null(page.SdkScript);
    }

    private sealed class InlineDispatcher : IAsyncUiDispatcher
    {
        /// <summary>
        /// Runs on the calling thread, so events are raised before the awaited call returns. The
        /// assertions right after each call rely on that.
        /// </summary>
        public Task InvokeAsync(Func<Task> action, CancellationToken cancellationToken) => action();

        public Task<T> InvokeAsync<T>(Func<T> action, CancellationToken cancellationToken) => Task.FromResult(action());
    }

    /// <summary>
    /// Shifts the real clock so the page sees a time past the session's 10-minute expiry.
    /// </summary>
    private sealed class ShiftedTime(TimeSpan shift) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => base.GetUtcNow() + shift;
    }
}
