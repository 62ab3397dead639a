using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Quasavex.Broadcaster.App.WebMedia;

/// <summary>
/// Joins the bridge host to a WebView2 control: the bridge content is served from its folder under
/// a private host name, the verified SDK runs before the page's own script, and messages travel as
/// JSON strings.
/// </summary>
internal sealed class WebView2BridgePage : ITencentAudioBridgePage
{
    private const string BridgeHostName = "tencent-audio-bridge.quasavex.invalid";
    private readonly WebView2 _view;

    internal WebView2BridgePage(WebView2 view)
    {
        _view = view ?? throw new ArgumentNullException(nameof(view));
    }

    public event EventHandler<string>? MessageReceived;

    public async Task LoadAsync(string bridgeContentDirectory, string sdkScript, CancellationToken cancellationToken)
    {
        await _view.EnsureCoreWebView2Async();
        CoreWebView2 core = _view.CoreWebView2;
        core.SetVirtualHostNameToFolderMapping(BridgeHostName, bridgeContentDirectory, CoreWebView2HostResourceAccessKind.Deny);
        await core.AddScriptToExecuteOnDocumentCreatedAsync(sdkScript);
        core.WebMessageReceived += (_, args) => MessageReceived?.Invoke(this, args.TryGetWebMessageAsString());
        // Commands are posted only after the page has loaded, or the page would never see them.
        TaskCompletionSource loaded = new(TaskCreationOptions.RunContinuationsAsynchronously);
        core.NavigationCompleted += (_, args) => loaded.TrySetResult();
        core.Navigate($"https://{BridgeHostName}/index.html");
        await loaded.Task.WaitAsync(cancellationToken);
    }

    public void PostMessage(string json) => _view.CoreWebView2.PostWebMessageAsString(json);
}
