using System.IO;
using System.IO.Compression;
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

/// <summary>
/// Checks the release manifest and stages a verified package under the per-user update root that
/// BroadcasterUpdateHelper enforces, ready for BroadcasterUpdateHelper.Launch.
/// </summary>
internal sealed class QuasavexUpdateService
{
    internal const string ManifestUrlEnvironmentKey = "QUASAVEX_UPDATE_MANIFEST_URL";
    private const string ExecutableName = "Quasavex.Broadcaster.App.exe";
    private readonly HttpClient _httpClient;
    private readonly Uri _manifestUri;

    internal QuasavexUpdateService(HttpClient httpClient, Uri manifestUri)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _manifestUri = manifestUri ?? throw new ArgumentNullException(nameof(manifestUri));
    }

    internal async Task<BroadcasterUpdateCheckResult> CheckAsync(CancellationToken cancellationToken)
    {
        var diagnostics = BroadcasterDiagnosticLog.Current;
        try
        {
            BroadcasterUpdateManifest manifest = ParseManifest(
                await _httpClient.GetStringAsync(_manifestUri, cancellationToken).ConfigureAwait(false));
            // Only a strictly newer release is offered; an equal or older one never replaces the install.
            // Parts left out count as 0, so "1.0.0.0" equals the three-part display version.
            static Version Full(Version version) => new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
            bool newer = Full(manifest.Version) > Full(Version.Parse(ProductVersionInfo.DisplayVersion));
            diagnostics.Info("UPDATE_CHECK_COMPLETED", newer ? "发现可用的新版本。" : "当前已是最新版本。");
            return newer
                ? new BroadcasterUpdateCheckResult(BroadcasterUpdateCheckStatus.UpdateAvailable, manifest)
                : new BroadcasterUpdateCheckResult(BroadcasterUpdateCheckStatus.UpToDate, null);
        }
        catch (Exception exception)
        {
            diagnostics.Error("UPDATE_CHECK_FAILED", "检查更新失败。", exception);
            throw;
        }
    }

    internal async Task<PreparedBroadcasterUpdate> PrepareAsync(BroadcasterUpdateManifest manifest, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        var diagnostics = BroadcasterDiagnosticLog.Current;
        // A fresh directory per attempt under the helper's update root, so the helper accepts the
        // package and no earlier download can mix into it.
        string stagingDirectory = Path.Combine(BroadcasterUpdateHelper.UpdateRoot, $"{manifest.Version}-{Guid.NewGuid():N}");
        string packagePath = Path.Combine(stagingDirectory, "package.zip");
        string packageDirectory = Path.Combine(stagingDirectory, "package");
        try
        {
            Directory.CreateDirectory(stagingDirectory);
            await using (Stream download = await _httpClient.GetStreamAsync(manifest.PackageUri, cancellationToken).ConfigureAwait(false))
            await using (FileStream file = new(packagePath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await download.CopyToAsync(file, cancellationToken).ConfigureAwait(false);
            }

            // The hash is checked before anything is unpacked, so unapproved bytes never become files.
            byte[] actualHash;
            await using (FileStream file = File.OpenRead(packagePath))
            {
                actualHash = await SHA256.HashDataAsync(file, cancellationToken).ConfigureAwait(false);
            }

            if (!CryptographicOperations.FixedTimeEquals(actualHash, Convert.FromHexString(manifest.Sha256)))
            {
                throw new BroadcasterUpdateException("UPDATE_PACKAGE_HASH_MISMATCH");
            }

            // ExtractToDirectory refuses any entry that would land outside the package directory.
            ZipFile.ExtractToDirectory(packagePath, packageDirectory);
            File.Delete(packagePath);
            string executablePath = Path.Combine(packageDirectory, ExecutableName);
            if (!File.Exists(executablePath))
            {
                throw new BroadcasterUpdateException("UPDATE_PACKAGE_EXECUTABLE_MISSING");
            }

            diagnostics.Info("UPDATE_PREPARED", "新版本安装包已下载并通过校验。");
            return new PreparedBroadcasterUpdate(packageDirectory, executablePath);
        }
        catch (Exception exception)
        {
            // Nothing half-staged stays behind for the helper to pick up.
            try { Directory.Delete(stagingDirectory, recursive: true); }
            catch { }
            diagnostics.Error("UPDATE_PREPARE_FAILED", "准备更新失败。", exception);
            if (exception is BroadcasterUpdateException or OperationCanceledException)
            {
                throw;
            }

            throw new BroadcasterUpdateException("UPDATE_PREPARE_FAILED", exception);
        }
    }

    /// <summary>
    /// Fail-closed: every field must be present and well formed, or the whole manifest is refused.
    /// </summary>
    private static BroadcasterUpdateManifest ParseManifest(string json)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            if (Version.TryParse(root.GetProperty("version").GetString(), out Version? version)
                && Uri.TryCreate(root.GetProperty("package_url").GetString(), UriKind.Absolute, out Uri? packageUri)
                && packageUri.Scheme is "https" or "http"
                && root.GetProperty("sha256").GetString() is { Length: 64 } sha256
                && sha256.All(char.IsAsciiHexDigit)
                && root.GetProperty("release_notes").GetString() is { } releaseNotes)
            {
                return new BroadcasterUpdateManifest(version, packageUri, sha256, releaseNotes);
            }
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException)
        {
        }

        throw new BroadcasterUpdateException("UPDATE_MANIFEST_INVALID");
    }
}
