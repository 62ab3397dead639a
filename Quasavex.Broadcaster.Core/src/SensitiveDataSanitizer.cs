/*
 * Redacts secrets from diagnostic text using source-generated regular expressions. Sanitize
 * applies six Replace passes in a fixed order, each on the previous pass's output. The passes
 * handle a trailing parenthesized IPv4 address, broadcast URLs, Authorization headers, Bearer
 * credentials, a trailing parenthesized device ID and named secrets such as "api_token=…".
 */
using System.Text.RegularExpressions;

namespace Quasavex.Broadcaster.Core;

/// <summary>
/// Sanitizes user-facing diagnostics before they are shown, copied, or saved.
/// </summary>
public static partial class SensitiveDataSanitizer
{
    private const string Placeholder = "[REDACTED]";

    /// <summary>
    /// Returns diagnostic text with common secret-bearing values redacted.
    /// </summary>
    public static string Sanitize(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value ?? string.Empty;
        }

        // The match includes the white space before the group, so the placeholder follows the
        // preceding text directly.
        var withoutLocalPaths = LocalPathsRegex().Replace(value, "[LOCAL_PATH]");
        var withoutUrlCredentials = BroadcastUrlsRegex().Replace(withoutLocalPaths, static m => RedactBroadcastUrl(m.Value));
        // Everything after the header name, up to a line break, ',' or ';', is replaced by fixed
        // text, so the original scheme word is not kept either.
        var withoutAuthorization = AuthorizationRegex().Replace(withoutUrlCredentials, static _ =>
        {
            return $"Authorization: Bearer {Placeholder}";
        });
        // This pass runs after the Authorization pass, whose output "Bearer [REDACTED]" matches
        // again and is replaced with identical text.
        var withoutBearer = BearerRegex().Replace(withoutAuthorization, $"Bearer {Placeholder}");
        var withoutDeviceIds = DeviceIdRegex().Replace(withoutBearer, $" ({Placeholder})");
        var withoutNamedSecrets = NamedSecretRegex().Replace(
            withoutDeviceIds,
            static m => $"{m.Groups["name"].Value}{m.Groups["separator"].Value}{Placeholder}");

        return withoutNamedSecrets;
    }

    /// <summary>
    /// Uri.Authority holds the host and port without any user info. Text that Uri cannot parse, or
    /// that has no authority, is replaced by the placeholder alone.
    /// </summary>
    private static string RedactBroadcastUrl(string value)
    {
        // Only the scheme and host stay readable: user info, the path (which can name a stream
        // key) and the query (which carries the signature) are redacted.
        return Uri.TryCreate(value, UriKind.Absolute, out Uri? url) && !string.IsNullOrEmpty(url.Authority)
            ? $"{url.Scheme}://{url.Authority}/{Placeholder}"
            : Placeholder;
    }

    [GeneratedRegex(@"(?i)\b(?:webrtc|https?|rtmps?|trtc)://[^\s\""'<>]+", RegexOptions.CultureInvariant)]
    private static partial Regex BroadcastUrlsRegex();

    [GeneratedRegex(@"(?i)\bAuthorization\s*[:=]\s*[^\r\n,;]+", RegexOptions.CultureInvariant)]
    private static partial Regex AuthorizationRegex();

    [GeneratedRegex(@"(?i)\bBearer\s+(?:\""[^\""\r\n]*\""|'[^'\r\n]*'|[^\s,;\""'<>]+)", RegexOptions.CultureInvariant)]
    private static partial Regex BearerRegex();

    [GeneratedRegex(@"\s+\([0-9a-fA-F]{4}:[0-9a-fA-F]{4}\)$", RegexOptions.CultureInvariant)]
    private static partial Regex DeviceIdRegex();

    [GeneratedRegex(@"(?i)\s+\((?:\d{1,3}\.){3}\d{1,3}\)$")]
    private static partial Regex LocalPathsRegex();

    /// <summary>
    /// The name may carry a prefix ending in '-' or '_', as in "api_token". The replacement keeps
    /// the name and its separator, including the white space around it, so "api_token = abc"
    /// becomes "api_token = [REDACTED]".
    /// </summary>
    [GeneratedRegex(@"(?i)\b(?<name>(?:[\w-]+[-_])?(?:userkey|streamkey|password|secret|token))(?<separator>\s*[:=]\s*)(?:\""[^\""]*\""|'[^']*'|[^\s,;\""'<>]+)")]
    private static partial Regex NamedSecretRegex();
}
