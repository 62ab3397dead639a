using System.Runtime.CompilerServices;

namespace Quasavex.Broadcaster.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// Points LocalApplicationData (XDG_DATA_HOME on Linux) at a fresh folder before any test runs, so
    /// the update root, logs and client id of the program's own paths never touch the real profile.
    /// </summary>
    [ModuleInitializer]
    internal static void IsolateLocalApplicationData() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("qb-localappdata-").FullName);

    internal static string LocalApplicationData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    internal static string UpdateRoot => Path.Combine(LocalApplicationData, "Quasavex", "Broadcaster", "updates");
}
