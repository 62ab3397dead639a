using Quasavex.Broadcaster.Core.Audio;
using Quasavex.Broadcaster.Core.Devices;

namespace Quasavex.Broadcaster.Tests.Core;

public sealed class DeviceTests
{
    private static readonly AudioEndpoint MicA = new("ep-a", "USB Mic");
    private static readonly AudioEndpoint MicB = new("ep-b", "Headset");
    private static readonly DevicePreference Auto = new(DeviceSelectionMode.AutoFollow, null);

    [Fact]
    public void Device_selection_picks_only_a_unique_verified_candidate()
    {
        // The probe reports "EP-A", which matches "ep-a" regardless of case. The selected instance
        // is the listed endpoint, not the probe's.
        DeviceSelectionDecision unique = DeviceSelectionPolicy.Decide(Auto, "ep-b", [MicA, MicB], [new("EP-A", "probe")]);
        Assert.Equal(DeviceSelectionOutcome.SelectedUniqueAutomaticCandidate, unique.Outcome);
        Assert.Same(MicA, unique.SelectedEndpoint);
        Assert.True(unique.ChangedFrom("ep-b"));

        // Two verified candidates are ambiguous, so the current device is kept.
        DeviceSelectionDecision ambiguous = DeviceSelectionPolicy.Decide(Auto, "ep-b", [MicA, MicB], [MicA, MicB]);
        Assert.Equal((DeviceSelectionOutcome.KeptCurrentAmbiguous, MicB), (ambiguous.Outcome, ambiguous.SelectedEndpoint));
        Assert.Equal(DeviceSelectionOutcome.KeptCurrentNoCandidate, DeviceSelectionPolicy.Decide(Auto, "ep-b", [MicA, MicB], []).Outcome);
        // The only candidate is not listed and the current device is gone, so nothing is selected.
        // An empty selection does not count as a change.
        DeviceSelectionDecision none = DeviceSelectionPolicy.Decide(Auto, "gone", [MicA, MicB], [new("unplugged", "x")]);
        Assert.Equal((DeviceSelectionOutcome.NoSafeSelection, null), (none.Outcome, none.SelectedEndpoint));
        Assert.False(none.ChangedFrom("gone"));
    }

    [Fact]
    public void Pinned_selection_never_falls_back_to_automatic_candidates()
    {
        var pinned = new DevicePreference(DeviceSelectionMode.ManualPinned, "ep-b");
        // The pinned device wins even though automatic probing verified only the other one.
        Assert.Equal(DeviceSelectionOutcome.SelectedPinnedDevice, DeviceSelectionPolicy.Decide(pinned, null, [MicA, MicB], [MicA]).Outcome);
        // When the pinned device is missing, the decision stays empty instead of taking the listed
        // ep-a.
        DeviceSelectionDecision missing = DeviceSelectionPolicy.Decide(pinned, "ep-a", [MicA], [MicA]);
        Assert.Equal((DeviceSelectionOutcome.PinnedDeviceUnavailable, null), (missing.Outcome, missing.SelectedEndpoint));
    }

    [Fact]
    public void Browser_microphone_needs_one_exact_label_or_an_explicit_id()
    {
        BrowserAudioInput usb = new("dev-1", "USB  Mic (046d:0825)");
        BrowserAudioInput headset = new("dev-2", "Headset");
        // Case, leading and trailing spaces, the doubled space and the parenthesized suffix do not
        // prevent the match.
        BrowserMicrophoneSelection match = BrowserMicrophoneSelectionPolicy.MatchExactUniqueLabel(" usb mic ", [usb, headset]);
        Assert.Equal((BrowserMicrophoneSelectionOutcome.ExactUniqueMatch, usb), (match.Outcome, match.Device));

        // Two devices with the same label are ambiguous, so neither is picked.
        Assert.Equal("WEB_MIC_AMBIGUOUS_EXACT_LABEL", BrowserMicrophoneSelectionPolicy.MatchExactUniqueLabel("USB Mic", [usb, usb with { DeviceId = "dev-3" }]).DiagnosticCode);
        // A device with an empty id is not a candidate.
        Assert.Equal("WEB_MIC_NO_EXACT_LABEL_MATCH", BrowserMicrophoneSelectionPolicy.MatchExactUniqueLabel("USB Mic", [usb with { DeviceId = "" }]).DiagnosticCode);

        Assert.Equal(headset, BrowserMicrophoneSelectionPolicy.SelectExplicit("dev-2", [usb, headset]).Device);
        // Explicit ids are compared case-sensitively, unlike labels.
        BrowserMicrophoneSelection stale = BrowserMicrophoneSelectionPolicy.SelectExplicit("DEV-2", [usb, headset]);
        Assert.Equal((BrowserMicrophoneSelectionOutcome.ManualSelectionRequired, "WEB_MIC_EXPLICIT_DEVICE_STALE"), (stale.Outcome, stale.DiagnosticCode));
    }

    [Fact]
    public async Task Lifecycle_coordinator_starts_switches_and_stops()
    {
        var lifecycle = new FakeLifecycle();
        var coordinator = new EndpointMediaLifecycleCoordinator(lifecycle);

        Assert.Equal(new EndpointLifecycleResult(EndpointLifecycleOutcome.Started, "ep-a"), await coordinator.RequestStartAsync(MicA, default));
        // The same endpoint with a different-case id does not start it again.
        Assert.Equal(EndpointLifecycleOutcome.AlreadyRunning, (await coordinator.RequestStartAsync(MicA with { StableId = "EP-A" }, default)).Outcome);
        // A switch stops the running endpoint before starting the new one.
        Assert.Equal(new EndpointLifecycleResult(EndpointLifecycleOutcome.Switched, "ep-b"), await coordinator.RequestStartAsync(MicB, default));
        Assert.Equal(new EndpointLifecycleResult(EndpointLifecycleOutcome.Stopped), await coordinator.RequestStopAsync(default));
        Assert.Equal(EndpointLifecycleOutcome.AlreadyStopped, (await coordinator.RequestStopAsync(default)).Outcome);
        // After a stop nothing is requested, so reconcile leaves the endpoint idle.
        Assert.Equal(EndpointLifecycleOutcome.IgnoredNotRequested, (await coordinator.ReconcileRequestedEndpointAsync(MicA, default)).Outcome);
        Assert.Equal(["start:ep-a", "stop", "start:ep-b", "stop"], lifecycle.Calls);
        Assert.False(coordinator.RunRequested);
    }

    [Fact]
    public async Task Lifecycle_coordinator_recovers_stale_state_and_reconciles()
    {
        var lifecycle = new FakeLifecycle { FailNextStart = true };
        var coordinator = new EndpointMediaLifecycleCoordinator(lifecycle);
        await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.RequestStartAsync(MicA, default));

        // The failed start left a half-started lifecycle, which is stopped before the next start.
        Assert.Equal(EndpointLifecycleOutcome.Recovered, (await coordinator.RequestStartAsync(MicB, default)).Outcome);
        // Simulates capture dying outside the coordinator. Reconcile restarts it with a start call
        // only.
        lifecycle.IsRunning = false;
        Assert.Equal(EndpointLifecycleOutcome.Recovered, (await coordinator.ReconcileRequestedEndpointAsync(MicB, default)).Outcome);
        Assert.Equal(["start:ep-a", "stop", "start:ep-b", "stop", "start:ep-b"], lifecycle.Calls);
    }

    [Fact]
    public async Task A_superseded_start_is_stopped_and_reported_as_ignored()
    {
        var lifecycle = new FakeLifecycle { StartGate = new TaskCompletionSource() };
        var coordinator = new EndpointMediaLifecycleCoordinator(lifecycle);
        Task<EndpointLifecycleResult> start = coordinator.RequestStartAsync(MicA, default);
        // The stop arrives while the start is still blocked on the gate.
        Task<EndpointLifecycleResult> stop = coordinator.RequestStopAsync(default);
        lifecycle.StartGate.SetResult();

        // The finished start is torn down with one stop. The pending stop then finds nothing
        // running.
        Assert.Equal(EndpointLifecycleOutcome.IgnoredSuperseded, (await start).Outcome);
        Assert.Equal(EndpointLifecycleOutcome.AlreadyStopped, (await stop).Outcome);
        Assert.False(lifecycle.IsRunning);
        Assert.Equal(["start:ep-a", "stop"], lifecycle.Calls);
    }

    [Fact]
    public async Task Preview_yields_to_formal_capture_and_resumes_the_latest_selection()
    {
        var lifecycle = new FakeLifecycle();
        var preview = new PreviewCaptureCoordinator(new EndpointMediaLifecycleCoordinator(lifecycle));

        await preview.SelectAsync(MicA, default);
        await preview.SuspendForFormalAsync(default);
        // While formal capture owns the device, a new selection is only recorded, and reconcile
        // does not start it.
        await preview.SelectAsync(MicB, default);
        await preview.ReconcileAsync(default);
        Assert.Equal(["start:ep-a", "stop"], lifecycle.Calls);
        Assert.True(preview.FormalOwnsCapture && preview.HasSelection);

        // Resuming starts the latest selection, ep-b, not the one suspended.
        await preview.ResumeAfterFormalAsync(default);
        Assert.Equal("ep-b", lifecycle.ActiveEndpointId);
        lifecycle.IsRunning = false;
        await preview.ReconcileAsync(default);
        Assert.True(lifecycle.IsRunning);

        await preview.StopAsync(default);
        // After an explicit stop, a new selection does not start capture.
        await preview.SelectAsync(MicA, default);
        Assert.False(lifecycle.IsRunning);
        Assert.Equal(["start:ep-a", "stop", "start:ep-b", "stop", "start:ep-b", "stop"], lifecycle.Calls);
    }

    [Fact]
    public void Generation_fence_accepts_only_the_active_generation()
    {
        var fence = new MediaGenerationFence();
        // Generation 0 means none is active, so it is never accepted.
        Assert.False(fence.Accepts(0));
        fence.Activate(2);
        Assert.True(fence.Accepts(2));
        Assert.False(fence.Accepts(1));
        // Only the active generation can be invalidated. Doing so resets the fence to 0.
        Assert.False(fence.TryInvalidate(1));
        Assert.True(fence.TryInvalidate(2));
        Assert.Equal(0, fence.ActiveGeneration);
        Assert.Throws<ArgumentOutOfRangeException>(() => fence.Activate(0));
    }

    private sealed class FakeLifecycle : IEndpointMediaLifecycle
    {
        public TaskCompletionSource? StartGate { get; init; }
        public bool FailNextStart { get; set; }
        public List<string> Calls { get; } = [];
        public bool IsRunning { get; set; }
        public string? ActiveEndpointId { get; private set; }

        public async Task StartAsync(AudioEndpoint endpoint, CancellationToken cancellationToken)
        {
            // The call is logged before the gate and the failure, so a blocked or failed start
            // still shows up.
            Calls.Add("start:" + endpoint.StableId);
            if (StartGate is not null)
            {
                await StartGate.Task;
            }

            // A failed start leaves IsRunning false. The coordinator still issues a stop before
            // the next start.
            if (FailNextStart)
            {
                FailNextStart = false;
                throw new InvalidOperationException("DEVICE_BUSY");
            }

            (IsRunning, ActiveEndpointId) = (true, endpoint.StableId);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            Calls.Add("stop");
            (IsRunning, ActiveEndpointId) = (false, null);
            return Task.CompletedTask;
        }
    }
}
