using System.Reflection;

namespace Quasavex.Broadcaster.App.Diagnostics;

internal static class ProductVersionInfo
{
    /// <summary>
    /// Major.minor.build of the App assembly; the update check compares it with a manifest's version.
    /// </summary>
    internal static string DisplayVersion { get; } =
        (Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0)).ToString(3);
}

/// <summary>
/// What the window shows at export time, as label and value; values are sanitized on export.
/// </summary>
internal sealed record BroadcasterDiagnosticSnapshot(IReadOnlyDictionary<string, string> CurrentState);

internal sealed record BroadcasterDiagnosticExportResult(string FilePath, string IncidentId);
