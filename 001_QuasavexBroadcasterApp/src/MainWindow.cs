using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Quasavex.Broadcaster.App.Diagnostics;

namespace Quasavex.Broadcaster.App;

/// <summary>
/// The main window, built in code: a status line and the diagnostic export.
/// </summary>
internal sealed class MainWindow : Window
{
    private readonly TextBlock _status = new() { Margin = new Thickness(0, 0, 0, 12), Text = "就绪" };

    internal MainWindow()
    {
        Title = "星河主播端 " + ProductVersionInfo.DisplayVersion;
        Width = 420;
        SizeToContent = SizeToContent.Height;
        var export = new Button { Content = "导出诊断包", Padding = new Thickness(12, 4, 12, 4) };
        export.Click += async (_, _) => await ExportDiagnosticsAsync();
        Content = new StackPanel { Margin = new Thickness(16), Children = { _status, export } };
    }

    private async Task ExportDiagnosticsAsync()
    {
        var dialog = new SaveFileDialog
        {
            FileName = $"quasavex-diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.zip",
            Filter = "诊断包 (*.zip)|*.zip"
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            BroadcasterDiagnosticExportResult result = await BroadcasterDiagnosticLog.Current.ExportAsync(
                dialog.FileName,
                new BroadcasterDiagnosticSnapshot(new Dictionary<string, string> { ["status"] = _status.Text }),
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
