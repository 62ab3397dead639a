/*
 * Decides from the Tencent audio bridge state whether publishing is held: true for the six
 * starting, connecting or switching states, false otherwise.
 */
namespace Quasavex.Broadcaster.App.WebMedia;

internal static class WebPushPresentationPolicy
{
    public static bool ShouldHoldPublishing(TencentAudioBridgeState state) => state is
        TencentAudioBridgeState.Starting or TencentAudioBridgeState.Capturing or
        TencentAudioBridgeState.PushStartAccepted or TencentAudioBridgeState.SdkConnecting or
        TencentAudioBridgeState.SdkReconnecting or TencentAudioBridgeState.Switching;
}
