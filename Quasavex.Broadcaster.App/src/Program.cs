using System.Windows;
using Quasavex.Broadcaster.App.Diagnostics;
using Quasavex.Broadcaster.App.Identity;
using Quasavex.Broadcaster.App.Updates;
using Quasavex.Broadcaster.Core.Identity;

namespace Quasavex.Broadcaster.App;

internal static class Program
{
    [STAThread]
    internal static int Main(string[] args)
    {
        // The update helper runs as its own process from the staged package: it swaps the install,
        // waits for the new version's health marker and exits, without any window.
        if (BroadcasterUpdateHelper.TryParseApplyRequest(args, out BroadcasterUpdateApplyRequest? request))
        {
            return BroadcasterUpdateHelper.ApplyAsync(request!, CancellationToken.None).GetAwaiter().GetResult();
        }

        BroadcasterDiagnosticLog.Current.Initialize();
        try
        {
            ClientRuntimeIdentity identity = new ClientRuntimeIdentityProvider(new FileStableClientIdStore())
                .GetAsync(CancellationToken.None).GetAwaiter().GetResult();
            BroadcasterDiagnosticLog.Current.SetClientId(identity.ClientId);
        }
        catch (ClientIdentityStoreException exception)
        {
            // The window still opens; diagnostics keep their placeholder id and record why.
            BroadcasterDiagnosticLog.Current.Error("CLIENT_ID_UNAVAILABLE", "无法取得稳定客户端标识。", exception);
        }

        return RunWindow(args);
    }

    /// <summary>
    /// Kept out of Main so the update helper path never loads WPF.
    /// </summary>
    private static int RunWindow(string[] args)
    {
        var application = new Application();
        var window = new MainWindow();
        // The marker is written only once the window is up, so the helper confirms a version that
        // really started.
        if (BroadcasterUpdateHelper.TryGetHealthMarker(args, out string? healthMarker))
        {
            window.Loaded += (_, _) => BroadcasterUpdateHelper.WriteHealthMarker(healthMarker!);
        }

        return application.Run(window);
    }
}
