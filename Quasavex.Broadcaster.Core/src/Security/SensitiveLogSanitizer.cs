/*
 * Wraps signed URLs so that printing them yields a fixed marker, and scrubs credentials from free
 * text before logging. Sanitize runs five regex replacements in turn on the same string. They
 * handle JSON credential fields, Authorization headers, Bearer values, and whole URLs with the
 * listed schemes. The last one handles name=value credential parameters left outside those URLs.
 */
using System.Text.RegularExpressions;

namespace Quasavex.Broadcaster.Core.Security;

/// <summary>
/// Redacts signed URL query material before it can enter logs or operator output.
/// </summary>
public sealed class SensitiveUrl
{
    public const string RedactedValue = "[REDACTED_SIGNED_URL]";
    public const string RedactedCredentialValue = "[REDACTED_CREDENTIAL]";

    private readonly string _value;

    private SensitiveUrl(string value)
    {
        _value = value;
    }

    /// <summary>
    /// Only checks that the string parses as an absolute URI; the scheme is not restricted here.
    /// </summary>
    public static SensitiveUrl FromAbsolute(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out _))
        {
            throw new ArgumentException("A valid absolute signed URL is required.", nameof(value));
        }

        return new SensitiveUrl(value);
    }

    public string Reveal() => _value;

    public override string ToString() => RedactedValue;
}

public static partial class SensitiveLogSanitizer
{
    [GeneratedRegex(
        @"(?i)\b(?:webrtc|https?|rtmps?|trtc)://[^\s\""'<>]+",
        RegexOptions.CultureInvariant)]
    private static partial Regex UrlPattern();

    [GeneratedRegex(
        @"(?i)\bAuthorization\s*[:=]\s*[^\r\n,;]+",
        RegexOptions.CultureInvariant)]
    private static partial Regex AuthorizationPattern();

    [GeneratedRegex(
        @"(?i)\bBearer\s+(?:\""[^\""\r\n]*\""|'[^'\r\n]*'|[^\s,;\""'<>]+)",
        RegexOptions.CultureInvariant)]
    private static partial Regex BearerPattern();

    [GeneratedRegex(
        @"(?i)(?<prefix>""(?:Authorization|txSecret|token|access[_-]?token|refresh[_-]?token|id[_-]?token|auth[_-]?token|signature|sig|credential|client[_-]?secret|api[_-]?key)""\s*:\s*)""(?:\\.|[^""\\])*""",
        RegexOptions.CultureInvariant)]
    private static partial Regex JsonCredentialStringPattern();

    [GeneratedRegex(
        @"(?i)(?<name>\b(?:txSecret|token|access[_-]?token|refresh[_-]?token|id[_-]?token|auth[_-]?token|signature|sig|credential|client[_-]?secret|api[_-]?key)\b)\s*[:=]\s*(?:\""[^\""\r\n]*\""|'[^'\r\n]*'|[^&;\s,\""'<>]+)",
        RegexOptions.CultureInvariant)]
    private static partial Regex CredentialParameterPattern();

    public static string Sanitize(string value)
    {
        // Null and empty input both return an empty string.
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // Keeps the key and colon and replaces only the quoted value, so {"token": "abc"} becomes
        // {"token": "[REDACTED_CREDENTIAL]"}.
        var result = JsonCredentialStringPattern().Replace(
            value,
            match => $"{match.Groups["prefix"].Value}\"{SensitiveUrl.RedactedCredentialValue}\"");
        // Everything after Authorization up to a line break, comma or semicolon is replaced, and
        // the separator becomes ': ' whether the input used ':' or '='.
        result = AuthorizationPattern().Replace(
            result,
            $"Authorization: {SensitiveUrl.RedactedCredentialValue}");
        result = BearerPattern().Replace(result, $"Bearer {SensitiveUrl.RedactedCredentialValue}");
        // A whole URL is replaced, so its query, including any txSecret, is gone before the
        // parameter pass runs.
        result = UrlPattern().Replace(result, SensitiveUrl.RedactedValue);
        // The separator becomes '=', so token: abc turns into token=[REDACTED_CREDENTIAL].
        return CredentialParameterPattern().Replace(
            result,
            match => $"{match.Groups["name"].Value}={SensitiveUrl.RedactedCredentialValue}");
    }
}
