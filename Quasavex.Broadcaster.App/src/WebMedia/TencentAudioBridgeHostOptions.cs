namespace Quasavex.Broadcaster.App.WebMedia;

/// <summary>
/// Holds paths, expected SDK SHA-256 and optional command timeout and test media.
/// </summary>
public sealed record TencentAudioBridgeHostOptions(
    string BridgeContentDirectory,
    string SdkFilePath,
    string SdkSha256,
    TimeSpan? CommandTimeout = null,
    string? TestMediaPath = null);
