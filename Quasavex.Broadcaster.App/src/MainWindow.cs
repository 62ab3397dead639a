using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using Quasavex.Broadcaster.App.Diagnostics;
using Quasavex.Broadcaster.App.Updates;
using Quasavex.Broadcaster.App.WebMedia;

namespace Quasavex.Broadcaster.App;

/// <summary>
/// The main window, built in code: the bridge page's hidden WebView2, the microphone choice, the
/// push state and the diagnostic export.
/// </summary>
internal sealed class MainWindow : Window
{
    private readonly TextBlock _status = new() { Margin = new Thickness(0, 0, 0, 12), Text = "就绪" };
    private readonly TextBlock _pushState = new() { Margin = new Thickness(0, 0, 0, 12), Text = "推流：未开始" };
    private readonly ComboBox _microphones = new() { DisplayMemberPath = nameof(TencentBrowserMicrophone.Label), Margin = new Thickness(0, 0, 0, 12) };
    private readonly TencentAudioBridgeHost _bridge;
    private readonly TencentWebViewAudioPublisher _publisher;

    internal MainWindow()
    {
        Title = "星河主播端 " + ProductVersionInfo.DisplayVersion;
        Width = 420;
        SizeToContent = SizeToContent.Height;
        // Zero size keeps the bridge page out of sight while it still sits in the window's tree.
        var view = new WebView2 { Width = 0, Height = 0 };
        string baseDirectory = AppContext.BaseDirectory;
        // Startup never retargets the SDK: only the bundled, reviewed copy is used. Without it the
        // window still opens and the host reports the bridge unavailable.
        string sdkPath;
        try
        {
            sdkPath = TencentWebSdkAsset.ResolvePath(baseDirectory, false, null);
        }
        catch (TencentWebSdkAssetException)
        {
            sdkPath = Path.Combine(baseDirectory, TencentWebSdkAsset.BundledRelativePath);
        }

        _bridge = new TencentAudioBridgeHost(
            new TencentAudioBridgeHostOptions(Path.Combine(baseDirectory, "WebMedia", "TencentAudioBridge"), sdkPath, TencentWebSdkAsset.ApprovedSha256),
            new WebView2BridgePage(view));
        // The selection is read each time the publisher asks, so it follows the combo box; it is
        // null when nothing is selected.
        _publisher = new TencentWebViewAudioPublisher(
            _bridge, new WpfAsyncUiDispatcher(Dispatcher), () => _microphones.SelectedItem as TencentBrowserMicrophone);
        // Holding states read as connecting; any other state shows its enum name.
        _bridge.StatusChanged += (_, args) => _pushState.Text = "推流：" + (WebPushPresentationPolicy.ShouldHoldPublishing(args.State) ? "连接中…" : args.State.ToString());
        // These handlers are async void, so each runs through RunLoggedAsync and no exception
        // reaches the dispatcher.
        _microphones.SelectionChanged += async (_, _) => await RunLoggedAsync("MICROPHONE_SWITCH_FAILED", () => _publisher.SwitchToSelectedMicrophoneAsync(CancellationToken.None));
        Loaded += async (_, _) => await RunLoggedAsync("MICROPHONE_LIST_FAILED", async () =>
            _microphones.ItemsSource = await _bridge.ListMicrophonesAsync(CancellationToken.None));
        // A separate handler, so an update failure is logged under its own code apart from the
        // microphone list.
        Loaded += async (_, _) => await RunLoggedAsync("UPDATE_ABANDONED", CheckForUpdateAsync);

        var export = new Button { Content = "导出诊断包", Padding = new Thickness(12, 4, 12, 4) };
        export.Click += async (_, _) => await ExportDiagnosticsAsync();
        Content = new StackPanel { Margin = new Thickness(16), Children = { view, _microphones, _pushState, _status, export } };
    }

    /// <summary>
    /// Checks only when the manifest address is set. An accepted update is staged, handed to the
    /// update helper, and this instance shuts down so the helper can swap the install.
    /// </summary>
    private async Task CheckForUpdateAsync()
    {
        // An unset or relative value leaves update checks off without any message.
        if (!Uri.TryCreate(Environment.GetEnvironmentVariable(QuasavexUpdateService.ManifestUrlEnvironmentKey), UriKind.Absolute, out Uri? manifestUri))
        {
            return;
        }

        // The client lives for the check and the download only and is disposed when this method
        // returns.
        using var httpClient = new HttpClient();
        var updates = new QuasavexUpdateService(httpClient, manifestUri);
        BroadcasterUpdateCheckResult check = await updates.CheckAsync(CancellationToken.None);
        // An up-to-date result and a declined prompt both end here with nothing staged.
        if (check.Manifest is null || MessageBox.Show(this,
                $"发现新版本 {check.Manifest.Version}。\n{check.Manifest.ReleaseNotes}\n现在更新吗？", Title, MessageBoxButton.YesNo) != MessageBoxResult.Yes)
        {
            return;
        }

        PreparedBroadcasterUpdate prepared = await updates.PrepareAsync(check.Manifest, CancellationToken.None);
        BroadcasterUpdateHelper.Launch(prepared, AppContext.BaseDirectory);
        // Shutting down ends the helper's wait on this process id, which it allows 60 seconds.
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Failures are logged, never rethrown, because the callers are async void handlers.
    /// </summary>
    private static async Task RunLoggedAsync(string eventCode, Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception exception)
        {
            BroadcasterDiagnosticLog.Current.Error(eventCode, "后台操作失败，程序继续运行。", exception);
        }
    }

    private async Task ExportDiagnosticsAsync()
    {
        var dialog = new SaveFileDialog
        {
            FileName = $"quasavex-diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.zip",
            Filter = "诊断包 (*.zip)|*.zip"
        };
        // ShowDialog gives null or false when cancelled; only true goes on.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // The snapshot holds only the two visible status texts.
            BroadcasterDiagnosticExportResult result = await BroadcasterDiagnosticLog.Current.ExportAsync(
                dialog.FileName,
                new BroadcasterDiagnosticSnapshot(new Dictionary<string, string>
                {
                    ["status"] = _status.Text,
                    ["push_state"] = _pushState.Text
                }),
                CancellationToken.None);
            _status.Text = "诊断包已导出：" + result.IncidentId;
        }
        catch (Exception exception)
        {
            BroadcasterDiagnosticLog.Current.Error("DIAGNOSTIC_EXPORT_FAILED", "诊断包导出失败。", exception);
            _status.Text = "诊断包导出失败。";
        }
    }
}
