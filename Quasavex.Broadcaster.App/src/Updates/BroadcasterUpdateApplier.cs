/*
 * Applies a staged update from a separate helper process. The running app starts the staged
 * executable with --apply-update, passing its own process id. The helper waits for the old process
 * to exit, copies the package beside the install, swaps the directories and starts the new build.
 * The new build must write a health marker, which the helper polls for. On failure or timeout it
 * moves the bad install aside, restores the backup and restarts the old version. Source packages
 * and health markers are accepted only under the per-user update root, checked both when arguments
 * are parsed and when markers are written.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Runtime.InteropServices;
using Quasavex.Broadcaster.App.Diagnostics;

namespace Quasavex.Broadcaster.App.Updates;

/// <summary>
/// Parsed helper arguments; after TryParseApplyRequest, the three paths are absolute and have
/// passed ValidateRequest.
/// </summary>
internal sealed record BroadcasterUpdateApplyRequest(
    string SourceDirectory,
    string TargetDirectory,
    string ExecutableName,
    int OldProcessId,
    string HealthMarkerPath);

internal static class BroadcasterUpdateHelper
{
    private const string ApplySwitch = "--apply-update";
    private const string HealthSwitch = "--update-health-marker";
    /// <summary>
    /// Upper bound for the old instance to exit before the helper gives up without touching the
    /// install.
    /// </summary>
    private static readonly TimeSpan OldProcessExitTimeout = TimeSpan.FromSeconds(60);
    /// <summary>
    /// How long a freshly started build has to write its health marker before the update counts as
    /// failed.
    /// </summary>
    private static readonly TimeSpan HealthConfirmationTimeout = TimeSpan.FromSeconds(45);
    internal const string OnlineUpdateMarkerName = ".online-update-version";

    /// <summary>
    /// Returns false only when the first argument is not the apply switch. Once that switch is
    /// present, a missing, duplicate or malformed value throws instead, so a broken helper command
    /// line never falls through to a normal start.
    /// </summary>
    internal static bool TryParseApplyRequest(IReadOnlyList<string> arguments, out BroadcasterUpdateApplyRequest? request)
    {
        request = null;
        if (arguments.Count == 0 || !string.Equals(arguments[0], ApplySwitch, StringComparison.Ordinal))
        {
            return false;
        }

        var values = ParseNamedValues(arguments.Skip(1));
        // All five named values are required, and the old process id must parse as an integer of
        // at least 1.
        if (!values.TryGetValue("--source", out var source)
            || !values.TryGetValue("--target", out var target)
            || !values.TryGetValue("--executable", out var executable)
            || !values.TryGetValue("--old-pid", out var oldPidValue)
            || !values.TryGetValue("--health-marker", out var healthMarker)
            || !int.TryParse(oldPidValue, out var oldPid)
            || oldPid < 1)
        {
            throw new BroadcasterUpdateException("UPDATE_HELPER_ARGUMENTS_INVALID");
        }

        // Paths are made absolute before validation so the update-root prefix checks compare full
        // forms; the executable name is passed through unchanged.
        request = ValidateRequest(new BroadcasterUpdateApplyRequest(
            Path.GetFullPath(source),
            Path.GetFullPath(target),
            executable,
            oldPid,
            Path.GetFullPath(healthMarker)));
        return true;
    }

    /// <summary>
    /// Finds the health switch at any position, and the first occurrence wins. The loop stops one
    /// short of the end, so a trailing switch with no value is ignored. A marker outside the update
    /// root throws rather than returning false.
    /// </summary>
    internal static bool TryGetHealthMarker(IReadOnlyList<string> arguments, out string? healthMarkerPath)
    {
        healthMarkerPath = null;
        for (var index = 0; index < arguments.Count - 1; index++)
        {
            if (!string.Equals(arguments[index], HealthSwitch, StringComparison.Ordinal))
            {
                continue;
            }

            var marker = Path.GetFullPath(arguments[index + 1]);
            EnsureUnderUpdateRoot(marker);
            healthMarkerPath = marker;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Starts the staged new executable as the helper, passing this process's id so the helper
    /// waits for it to exit. If the caller is still running after 60 seconds, the helper fails
    /// before changing anything.
    /// </summary>
    internal static void Launch(PreparedBroadcasterUpdate prepared, string targetDirectory)
    {
        ArgumentNullException.ThrowIfNull(prepared);
        // The helper puts its backup in the target's parent; with a trailing separator, as
        // AppContext.BaseDirectory has, that parent would be the install itself.
        var normalizedTarget = Path.TrimEndingDirectorySeparator(Path.GetFullPath(targetDirectory));
        // The marker goes in the staging folder, the package directory's parent, which is under
        // the update root, so the helper's root check accepts it. A random name keeps markers from
        // earlier attempts from counting.
        var healthPath = Path.Combine(Path.GetDirectoryName(prepared.PackageDirectory)!, $"health-{Guid.NewGuid():N}.ok");
        var startInfo = new ProcessStartInfo(prepared.ExecutablePath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = prepared.PackageDirectory
        };
        // The apply switch must come first, because TryParseApplyRequest only checks index 0;
        // name/value pairs follow.
        startInfo.ArgumentList.Add(ApplySwitch);
        startInfo.ArgumentList.Add("--source");
        startInfo.ArgumentList.Add(prepared.PackageDirectory);
        startInfo.ArgumentList.Add("--target");
        startInfo.ArgumentList.Add(normalizedTarget);
        startInfo.ArgumentList.Add("--executable");
        startInfo.ArgumentList.Add(Path.GetFileName(prepared.ExecutablePath));
        startInfo.ArgumentList.Add("--old-pid");
        startInfo.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
        startInfo.ArgumentList.Add("--health-marker");
        startInfo.ArgumentList.Add(healthPath);

        if (Process.Start(startInfo) is null)
        {
            throw new BroadcasterUpdateException("UPDATE_HELPER_START_FAILED");
        }
    }
    /// <summary>
    /// Returns 0 once the new build has confirmed health, or 1 after any failure, whether or not
    /// rollback succeeded. targetMoved and updateInstalled record how far the swap got, so the
    /// catch block undoes only the steps that actually happened.
    /// </summary>
    internal static async Task<int> ApplyAsync(BroadcasterUpdateApplyRequest request, CancellationToken cancellationToken)
    {
        var diagnostics = BroadcasterDiagnosticLog.Current;

        // The staging, backup and failed folders are siblings of the install and share one GUID,
        // so each Directory.Move stays within the same parent.
        var parent = Path.GetDirectoryName(request.TargetDirectory)!;
        var uniqueName = Guid.NewGuid().ToString("N");
        var nextDirectory = Path.Combine(parent, ".Quasavex.Broadcaster.update-" + uniqueName);
        var backupDirectory = Path.Combine(parent, ".Quasavex.Broadcaster.backup-" + uniqueName);
        var failedDirectory = Path.Combine(parent, ".Quasavex.Broadcaster.failed-" + uniqueName);
        var targetMoved = false;
        var updateInstalled = false;
        Process? newProcess = null;
        diagnostics.Info("UPDATE_APPLY_STARTED", "升级助手开始应用更新。");

        try
        {
            await WaitForOldProcessExitAsync(request.OldProcessId, cancellationToken).ConfigureAwait(false);
            // Copying happens before the install is touched, so a copy failure leaves the old
            // version in place; the finally block removes the partial copy.
            CopyDirectory(request.SourceDirectory, nextDirectory);
            if (!File.Exists(Path.Combine(nextDirectory, request.ExecutableName)))
            {
                throw new BroadcasterUpdateException("UPDATE_COPIED_EXECUTABLE_MISSING");
            }

            // Between these two moves the install path does not exist. If the second move fails,
            // targetMoved is true but updateInstalled is false, and the catch block moves the
            // backup straight back.
            Directory.Move(request.TargetDirectory, backupDirectory);
            targetMoved = true;
            Directory.Move(nextDirectory, request.TargetDirectory);
            updateInstalled = true;

            // A leftover marker is removed first so that only a write by the new process can
            // confirm health.
            TryDeleteFile(request.HealthMarkerPath);
            newProcess = StartApplication(Path.Combine(request.TargetDirectory, request.ExecutableName), request.TargetDirectory, request.HealthMarkerPath);
            if (!await WaitForHealthConfirmationAsync(newProcess, request.HealthMarkerPath, cancellationToken).ConfigureAwait(false))
            {
                throw new BroadcasterUpdateException("UPDATE_HEALTH_CONFIRMATION_FAILED");
            }

            // A failure here is handled like any other and triggers rollback, even though the new
            // build already reported healthy.
            WriteOnlineUpdateMarker(request.TargetDirectory);
            diagnostics.Info("UPDATE_APPLY_COMPLETED", "新版本已启动并通过健康确认。");
            // The backup is removed only after health confirmation and the version marker have
            // both succeeded.
            TryDeleteDirectory(backupDirectory);
            return 0;
        }
        catch (Exception ex)
        {
            diagnostics.Error("UPDATE_APPLY_FAILED", "应用更新失败，正在恢复旧版本。", ex);

            // The unhealthy new build is stopped before its directory is moved, since running
            // files could block the move; its exit is awaited even when the apply was cancelled.
            if (newProcess is not null && !newProcess.HasExited)
            {
                try
                {
                    newProcess.Kill(entireProcessTree: true);
                    await newProcess.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
                }
                catch
                {
                    // The process may have already exited between the check and kill.
                }
            }

            try
            {
                // The failed build is set aside under the failed-folder name rather than deleted,
                // freeing the install path for the backup.
                if (updateInstalled && Directory.Exists(request.TargetDirectory))
                {
                    Directory.Move(request.TargetDirectory, failedDirectory);
                }

                // The backup is restored only if the install path is now empty. The old version is
                // restarted without a marker, so nothing waits on its health.
                if (targetMoved && Directory.Exists(backupDirectory) && !Directory.Exists(request.TargetDirectory))
                {
                    Directory.Move(backupDirectory, request.TargetDirectory);
                    StartApplication(Path.Combine(request.TargetDirectory, request.ExecutableName), request.TargetDirectory, healthMarkerPath: null);
                    diagnostics.Info("UPDATE_ROLLBACK_COMPLETED", "旧版本已恢复并重新启动。");
                }
            }
            catch (Exception rollbackException)
            {
                diagnostics.Error("UPDATE_ROLLBACK_FAILED", "更新失败后无法自动恢复旧版本。", rollbackException);
            }

            return 1;
        }
        finally
        {
            newProcess?.Dispose();
            // After a successful second move, the staging folder no longer exists; otherwise this
            // removes any partial copy.
            TryDeleteDirectory(nextDirectory);
        }
    }

    /// <summary>
    /// Writes the marker the helper polls for, creating its folder first. A path outside the update
    /// root throws before anything is written.
    /// </summary>
    internal static void WriteHealthMarker(string path)
    {
        var normalized = Path.GetFullPath(path);
        EnsureUnderUpdateRoot(normalized);
        Directory.CreateDirectory(Path.GetDirectoryName(normalized) ?? throw new BroadcasterUpdateException("UPDATE_HEALTH_MARKER_INVALID"));
        File.WriteAllText(normalized, "healthy " + ProductVersionInfo.DisplayVersion);
    }

    /// <summary>
    /// Requires the install to contain the app executable, then writes the current display version
    /// as UTF-8 without a byte-order mark.
    /// </summary>
    internal static void WriteOnlineUpdateMarker(string targetDirectory)
    {
        var normalizedTarget = Path.GetFullPath(targetDirectory);
        var runtimeMarker = Path.Combine(normalizedTarget, "Quasavex.Broadcaster.App.exe");
        if (!Directory.Exists(normalizedTarget) || !File.Exists(runtimeMarker))
        {
            throw new BroadcasterUpdateException("UPDATE_INSTALLED_TARGET_INVALID");
        }

        File.WriteAllText(
            Path.Combine(normalizedTarget, OnlineUpdateMarkerName),
            ProductVersionInfo.DisplayVersion,
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
    }
    /// <summary>
    /// Besides the root checks, rejects a missing source or target, any executable name other than
    /// the app's (case-insensitive), and a source equal to the target. It also rejects a target
    /// that is a volume root: for "C:\", both sides trim to "C:", which would otherwise leave no
    /// parent for the sibling folders.
    /// </summary>
    private static BroadcasterUpdateApplyRequest ValidateRequest(BroadcasterUpdateApplyRequest request)
    {
        EnsureUnderUpdateRoot(request.SourceDirectory);
        EnsureUnderUpdateRoot(request.HealthMarkerPath);
        if (!Directory.Exists(request.SourceDirectory)
            || !Directory.Exists(request.TargetDirectory)
            || !string.Equals(request.ExecutableName, "Quasavex.Broadcaster.App.exe", StringComparison.OrdinalIgnoreCase)
            || !File.Exists(Path.Combine(request.SourceDirectory, request.ExecutableName))
            || !File.Exists(Path.Combine(request.TargetDirectory, request.ExecutableName))
            || string.Equals(request.SourceDirectory.TrimEnd(Path.DirectorySeparatorChar), request.TargetDirectory.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)
            || string.Equals(request.TargetDirectory.TrimEnd(Path.DirectorySeparatorChar), Path.GetPathRoot(request.TargetDirectory)?.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
        {
            throw new BroadcasterUpdateException("UPDATE_HELPER_TARGET_INVALID");
        }

        return request;
    }

    /// <summary>
    /// Reads strict name/value pairs. "--a" with no value, a bare value, or "--a 1 --a 2" all
    /// throw. The value itself is taken as-is, even if it starts with "--".
    /// </summary>
    private static Dictionary<string, string> ParseNamedValues(IEnumerable<string> arguments)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        using var enumerator = arguments.GetEnumerator();
        while (enumerator.MoveNext())
        {
            var name = enumerator.Current;
            if (!name.StartsWith("--", StringComparison.Ordinal)
                || !enumerator.MoveNext()
                || !values.TryAdd(name, enumerator.Current))
            {
                throw new BroadcasterUpdateException("UPDATE_HELPER_ARGUMENTS_INVALID");
            }
        }

        return values;
    }

    /// <summary>
    /// GetProcessById throws ArgumentException when no such process exists, which is treated as
    /// already exited.
    /// </summary>
    private static async Task WaitForOldProcessExitAsync(int processId, CancellationToken cancellationToken)
    {
        Process process;
        try
        {
            process = Process.GetProcessById(processId);
        }
        catch (ArgumentException)
        {
            return;
        }

        using (process)
        {
            try
            {
                // A 60-second timeout becomes an update error, while cancellation propagates as
                // OperationCanceledException.
                await process.WaitForExitAsync(cancellationToken).WaitAsync(OldProcessExitTimeout, cancellationToken).ConfigureAwait(false);
            }
            catch (TimeoutException exception)
            {
                throw new BroadcasterUpdateException("UPDATE_OLD_PROCESS_STILL_RUNNING", exception);
            }
        }
    }

    /// <summary>
    /// Adds the health switch only when a marker path is given. The caller owns the returned
    /// process.
    /// </summary>
    private static Process StartApplication(string executablePath, string workingDirectory, string? healthMarkerPath)
    {
        var startInfo = new ProcessStartInfo(executablePath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = workingDirectory
        };
        if (!string.IsNullOrWhiteSpace(healthMarkerPath))
        {
            startInfo.ArgumentList.Add(HealthSwitch);
            startInfo.ArgumentList.Add(healthMarkerPath);
        }

        return Process.Start(startInfo) ?? throw new BroadcasterUpdateException("UPDATE_NEW_PROCESS_START_FAILED");
    }

    /// <summary>
    /// Polls every 250 ms for up to 45 seconds. The marker is checked before the exit status, so a
    /// build that wrote it and then exited still counts as healthy. Returns false on exit or
    /// timeout, and throws on cancellation.
    /// </summary>
    private static async Task<bool> WaitForHealthConfirmationAsync(Process process, string markerPath, CancellationToken cancellationToken)
    {
        var deadline = DateTime.UtcNow + HealthConfirmationTimeout;
        while (DateTime.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (File.Exists(markerPath))
            {
                return true;
            }

            if (process.HasExited)
            {
                return false;
            }

            await Task.Delay(TimeSpan.FromMilliseconds(250), cancellationToken).ConfigureAwait(false);
        }

        return false;
    }

    /// <summary>
    /// Refuses an existing destination so that stale files cannot merge in. All directories are
    /// created first, then files are copied without overwriting, and any reparse point aborts the
    /// copy.
    /// </summary>
    private static void CopyDirectory(string sourceDirectory, string targetDirectory)
    {
        if (Directory.Exists(targetDirectory))
        {
            throw new BroadcasterUpdateException("UPDATE_TARGET_STAGING_EXISTS");
        }

        Directory.CreateDirectory(targetDirectory);
        // The trailing separator keeps "...\pkg" from matching a sibling such as "...\pkg2" in the
        // prefix test.
        var normalizedSource = Path.GetFullPath(sourceDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (var directory in Directory.EnumerateDirectories(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            RejectReparsePoint(directory);
            var relative = Path.GetRelativePath(sourceDirectory, directory);
            Directory.CreateDirectory(Path.Combine(targetDirectory, relative));
        }

        foreach (var file in Directory.EnumerateFiles(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            RejectReparsePoint(file);
            if (!Path.GetFullPath(file).StartsWith(normalizedSource, StringComparison.OrdinalIgnoreCase))
            {
                throw new BroadcasterUpdateException("UPDATE_SOURCE_PATH_INVALID");
            }

            var target = Path.Combine(targetDirectory, Path.GetRelativePath(sourceDirectory, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: false);
        }
    }
    /// <summary>
    /// Any entry carrying the ReparsePoint attribute aborts the copy with an update error.
    /// </summary>
    private static void RejectReparsePoint(string path)
    {
        var attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new BroadcasterUpdateException("UPDATE_SOURCE_REPARSE_POINT_REJECTED");
        }
    }

    /// <summary>
    /// The per-user folder that every staged package and health marker must sit under.
    /// </summary>
    internal static string UpdateRoot => Path.GetFullPath(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Quasavex",
            "Broadcaster",
            "updates"));

    /// <summary>
    /// Compares with a trailing separator, case-insensitively, so the update root itself and
    /// look-alike sibling folders both fail the test.
    /// </summary>
    private static void EnsureUnderUpdateRoot(string path)
    {
        var updateRoot = UpdateRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!Path.GetFullPath(path).StartsWith(updateRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new BroadcasterUpdateException("UPDATE_HELPER_SOURCE_UNTRUSTED");
        }
    }
    /// <summary>
    /// Errors are swallowed; the marker is simply absent or stale.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
            // Best effort cleanup only.
        }
    }

    /// <summary>
    /// Errors are swallowed, so a folder that cannot be deleted is left in place.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch
        {
            // Best effort cleanup only.
        }
    }
}
