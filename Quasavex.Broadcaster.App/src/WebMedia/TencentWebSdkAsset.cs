using System.IO;

namespace Quasavex.Broadcaster.App.WebMedia;

/// <summary>
/// Reviewed ownership point for the third-party TXLivePusher asset. External files are allowed only
/// for isolated real integration probes; untrusted startup/UI/policy paths never retarget this path.
/// </summary>
internal static class TencentWebSdkAsset
{
    internal static readonly string BundledRelativePath = Path.Combine("WebMedia", "TencentAudioBridge", "vendor", FileName);
    internal const string ExternalFileEnvironmentKey = "QUASAVEX_TENCENT_WEB_SDK_FILE";
    internal const string ApprovedSha256 = "585C323385EB2DC1274E569799B8EF923354AA8A0BD0196F7EFAB6C9BDE20A27";
    internal const string FileName = "TXLivePusher-2.1.1.min.js";

    internal static string ResolvePath(string appBaseDirectory, bool allowExternalDevelopmentOrTestFile, string? externalFilePath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(appBaseDirectory))
            {
                throw new InvalidOperationException();
            }

            // The external file is used only with the explicit flag and a non-blank path; then it
            // takes precedence over the bundled copy, which every other caller gets.
            if (allowExternalDevelopmentOrTestFile && !string.IsNullOrWhiteSpace(externalFilePath))
            {
                string external = Path.GetFullPath(externalFilePath);
                if (File.Exists(external))
                {
                    return external;
                }
            }

            string bundled = Path.GetFullPath(Path.Combine(appBaseDirectory, BundledRelativePath));
            if (File.Exists(bundled))
            {
                return bundled;
            }

            throw Unavailable();
        }
        catch (TencentWebSdkAssetException)
        {
            throw;
        }
        catch
        {
            throw Unavailable();
        }
    }

    private static TencentWebSdkAssetException Unavailable()
        => new();
}

internal sealed class TencentWebSdkAssetException : InvalidOperationException
{
    public TencentWebSdkAssetException()
        : base("The reviewed TXLivePusher SDK asset is unavailable.")
    {
    }
}
