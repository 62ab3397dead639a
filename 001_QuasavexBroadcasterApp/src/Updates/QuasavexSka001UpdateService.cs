using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Quasavex.Broadcaster.App.Diagnostics;

namespace Quasavex.Broadcaster.App.Updates;

/// <summary>
/// Describes one published release: its version, where the package lives, and the expected SHA-256
/// of the download.
/// </summary>
internal sealed record BroadcasterUpdateManifest(
    Version Version,
    Uri PackageUri,
    string Sha256,
    string ReleaseNotes);

internal sealed record BroadcasterUpdateCheckResult(
    BroadcasterUpdateCheckStatus Status,
    BroadcasterUpdateManifest? Manifest);

internal enum BroadcasterUpdateCheckStatus
{
    UpToDate,
    UpdateAvailable
}

/// <summary>
/// A verified package unpacked under the update root, ready for BroadcasterUpdateHelper.Launch.
/// </summary>
internal sealed record PreparedBroadcasterUpdate(string PackageDirectory, string ExecutablePath);
