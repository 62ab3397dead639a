using System.Diagnostics;
using Quasavex.Broadcaster.App;
using Quasavex.Broadcaster.App.Diagnostics;
using Quasavex.Broadcaster.App.Updates;

namespace Quasavex.Broadcaster.Tests.App;

public sealed class UpdateHelperTests
{
    private const string Executable = "Quasavex.Broadcaster.App.exe";
    /// <summary>
    /// Writes the health marker when started by the helper, and records its arguments when started
    /// by Launch (in the package directory), so that the test can replay them as the helper.
    /// </summary>
    private const string HealthyScript = """
        #!/bin/sh
        case "$1" in
        --update-health-marker) echo healthy > "$2" ;;
        --apply-update) printf '%s\n' "$@" > ../launch.tmp && mv ../launch.tmp ../launch.args ;;
        esac
        exit 0

        """;

    [Fact]
    public void Helper_arguments_are_refused_unless_complete_and_under_the_update_root()
    {
        // An argument list that is not an apply request gives false. An apply request that is
        // incomplete or repeats an option throws UPDATE_HELPER_ARGUMENTS_INVALID.
        Assert.False(BroadcasterUpdateHelper.TryParseApplyRequest(["--update-health-marker", "x"], out _));
        Assert.Equal("UPDATE_HELPER_ARGUMENTS_INVALID", Code(() => BroadcasterUpdateHelper.TryParseApplyRequest(["--apply-update", "--source"], out _)));
        Assert.Equal("UPDATE_HELPER_ARGUMENTS_INVALID", Code(() => BroadcasterUpdateHelper.TryParseApplyRequest(
            ["--apply-update", "--source", "a", "--source", "b"], out _)));
        Assert.Equal("UPDATE_HELPER_ARGUMENTS_INVALID", Code(() => BroadcasterUpdateHelper.TryParseApplyRequest(
            Arguments("s", "t", Executable, "0", "m"), out _)));

        (string package, string target) = Stage(HealthyScript);
        // A source outside the update root is untrusted. An executable name other than the app's
        // makes the target invalid.
        Assert.Equal("UPDATE_HELPER_SOURCE_UNTRUSTED", Code(() => BroadcasterUpdateHelper.TryParseApplyRequest(
            Arguments(target, target, Executable, "1", Path.Combine(TestEnvironment.UpdateRoot, "h.ok")), out _)));
        Assert.Equal("UPDATE_HELPER_TARGET_INVALID", Code(() => BroadcasterUpdateHelper.TryParseApplyRequest(
            Arguments(package, target, "other.exe", "1", Path.Combine(TestEnvironment.UpdateRoot, "h.ok")), out _)));

        // The health marker must also lie under the update root; the flag with no value gives
        // false.
        Assert.Equal("UPDATE_HELPER_SOURCE_UNTRUSTED", Code(() => BroadcasterUpdateHelper.TryGetHealthMarker(["--update-health-marker", "/tmp/h.ok"], out _)));
        Assert.False(BroadcasterUpdateHelper.TryGetHealthMarker(["--update-health-marker"], out _));
        // A missing install directory cannot take the online update marker.
        Assert.Equal("UPDATE_INSTALLED_TARGET_INVALID", Code(() => BroadcasterUpdateHelper.WriteOnlineUpdateMarker(package + "-missing")));
    }

    [Fact]
    public async Task An_update_launched_for_the_windows_base_directory_is_applied_and_confirmed_by_its_health_marker()
    {
        (string package, string target) = Stage(HealthyScript);
        // The window passes AppContext.BaseDirectory, which ends with a separator.
        BroadcasterUpdateHelper.Launch(new PreparedBroadcasterUpdate(package, Path.Combine(package, Executable)), target + Path.DirectorySeparatorChar);
        string recorded = Path.Combine(Path.GetDirectoryName(package)!, "launch.args");
        // This polls up to 200 × 50 ms (10 s) for the script that Launch starts. The script writes
        // launch.tmp and then renames it, so launch.args is never read half written.
        for (int attempt = 0; attempt < 200 && !File.Exists(recorded); attempt++)
        {
            await Task.Delay(50);
        }

        string[] arguments = File.ReadAllLines(recorded);
        // Launch names this test process as the one to wait for, and it never exits.
        arguments[Array.IndexOf(arguments, "--old-pid") + 1] = ExitedProcessId();
        string marker = arguments[Array.IndexOf(arguments, "--health-marker") + 1];

        // Replaying the recorded arguments runs the helper in this process; 0 means the update was
        // applied and confirmed.
        Assert.Equal(0, Program.Main(arguments));

        // The new executable replaces the old one, the online marker holds the display version,
        // the new executable wrote the health marker, and no .Quasavex.Broadcaster.* working
        // directory is left.
        Assert.Equal(HealthyScript, File.ReadAllText(Path.Combine(target, Executable)));
        Assert.Equal(ProductVersionInfo.DisplayVersion, File.ReadAllText(Path.Combine(target, BroadcasterUpdateHelper.OnlineUpdateMarkerName)));
        Assert.True(File.Exists(marker));
        Assert.Empty(Directory.GetDirectories(Path.GetDirectoryName(target)!, ".Quasavex.Broadcaster.*"));
    }

    [Fact]
    public async Task Update_is_rolled_back_when_no_health_marker_comes()
    {
        (string package, string target) = Stage("#!/bin/sh\nexit 3\n");
        BroadcasterUpdateHelper.TryParseApplyRequest(
            Arguments(package, target, Executable, ExitedProcessId(), Path.Combine(package, "..", "health.ok")), out BroadcasterUpdateApplyRequest? request);

        // 1 reports the rollback: version.txt is the old one, no online marker is written, and
        // exactly one failed-* directory remains.
        Assert.Equal(1, await BroadcasterUpdateHelper.ApplyAsync(request!, default));

        Assert.Equal("old", File.ReadAllText(Path.Combine(target, "version.txt")));
        Assert.False(File.Exists(Path.Combine(target, BroadcasterUpdateHelper.OnlineUpdateMarkerName)));
        Assert.Single(Directory.GetDirectories(Path.GetDirectoryName(target)!, ".Quasavex.Broadcaster.failed-*"));
    }

    /// <summary>
    /// A package under the update root whose executable is the given script, and an install of an
    /// older version that only exits.
    /// </summary>
    private static (string Package, string Target) Stage(string newExecutable)
    {
        // The package must sit under the update root for the helper to trust it; the install lives
        // in its own temp directory.
        string package = Path.Combine(TestEnvironment.UpdateRoot, Guid.NewGuid().ToString("N"), "package");
        string target = Path.Combine(Directory.CreateTempSubdirectory("qb-install-").FullName, "Broadcaster");
        Directory.CreateDirectory(package);
        Directory.CreateDirectory(target);
        WriteExecutable(Path.Combine(package, Executable), newExecutable);
        WriteExecutable(Path.Combine(target, Executable), "#!/bin/sh\nexit 0\n");
        File.WriteAllText(Path.Combine(target, "version.txt"), "old");
        return (package, target);
    }

    private static void WriteExecutable(string path, string script)
    {
        File.WriteAllText(path, script);
        // The script needs the execute bit to run. SetUnixFileMode throws on Windows, so these
        // tests need a Unix host.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    private static string[] Arguments(string source, string target, string executable, string oldPid, string marker) =>
        ["--apply-update", "--source", source, "--target", target, "--executable", executable, "--old-pid", oldPid, "--health-marker", marker];

    private static string ExitedProcessId()
    {
        using Process process = Process.Start("true")!;
        process.WaitForExit();
        return process.Id.ToString();
    }

    private static string Code(Action action) => Assert.Throws<BroadcasterUpdateException>(action).Code;
}
