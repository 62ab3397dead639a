using System.Globalization;

namespace Quasavex.Broadcaster.Core.Security;

/// <summary>
/// Pairs the URL, whose ToString is redacted, with its parsed expiry in UTC.
/// </summary>
public sealed record SignedPushCredential(SensitiveUrl Url, DateTimeOffset ExpiresAtUtc);

public sealed class SecretsFilePushUrlSource
{
    private static readonly IReadOnlyCollection<string> DefaultAcceptedKeys =
    [
        "QUASAVEX_TENCENT_PUSH_URL",
        "CLIENT_PUSH_URL",
        "TENCENT_CSS_PUSH_URL"
    ];

    private readonly string _filePath;
    private readonly HashSet<string> _acceptedKeys;

    public SecretsFilePushUrlSource(
        string filePath,
        IReadOnlyCollection<string>? acceptedKeys = null)
    {
        // GetFullPath resolves a relative path against the current directory once, at
        // construction, not on each load.
        _filePath = string.IsNullOrWhiteSpace(filePath)
            ? throw new ArgumentException("A configured secrets file path is required.", nameof(filePath))
            : Path.GetFullPath(filePath);
        _acceptedKeys = new(acceptedKeys ?? DefaultAcceptedKeys, StringComparer.OrdinalIgnoreCase);
    }

    public async Task<SignedPushCredential> LoadAsync(CancellationToken cancellationToken)
    {
        // An empty acceptedKeys collection is only detected here, at load time, not in the
        // constructor.
        if (_acceptedKeys.Count == 0)
        {
            throw new InvalidOperationException("At least one CLIENT_PUSH key must be configured.");
        }

        string[] lines;
        try
        {
            lines = await File.ReadAllLinesAsync(_filePath, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            throw new InvalidOperationException("The configured secrets file could not be read.");
        }

        var candidates = new List<string>();
        foreach (var rawLine in lines)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
            {
                continue;
            }

            if (line.StartsWith("export ", StringComparison.OrdinalIgnoreCase))
            {
                line = line[7..].TrimStart();
            }

            var separator = line.IndexOf('=');
            // A separator at index 0 means an empty key and -1 means there is no '='. Both kinds
            // of line are ignored.
            if (separator <= 0)
            {
                continue;
            }

            var key = line[..separator].Trim();
            if (!_acceptedKeys.Contains(key))
            {
                continue;
            }

            candidates.Add(Unquote(line[(separator + 1)..].Trim()));
        }

        // Two or more values are rejected even when they are identical or come from different
        // accepted keys, for example CLIENT_PUSH_URL and TENCENT_CSS_PUSH_URL both set.
        if (candidates.Count != 1 || string.IsNullOrWhiteSpace(candidates[0]))
        {
            throw new InvalidOperationException(candidates.Count == 0
                ? "No configured CLIENT_PUSH URL was found in the secrets file."
                : "Multiple CLIENT_PUSH URL values were found; refusing to guess.");
        }

        SensitiveUrl url;
        try
        {
            url = SensitiveUrl.FromAbsolute(candidates[0]);
        }
        catch
        {
            throw new InvalidOperationException("The configured CLIENT_PUSH URL is invalid.");
        }

        var uri = new Uri(url.Reveal());
        if (!string.Equals(uri.Scheme, "webrtc", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The configured CLIENT_PUSH URL must use webrtc://.");
        }

        var expiry = ParseTencentExpiry(uri);
        return new SignedPushCredential(url, expiry);
    }

    private static DateTimeOffset ParseTencentExpiry(Uri signedUrl)
    {
        var values = signedUrl.Query
            .TrimStart('?')
            .Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Split('=', 2, StringSplitOptions.None))
            .Where(parts => string.Equals(
                Uri.UnescapeDataString(parts[0]),
                "txTime",
                StringComparison.OrdinalIgnoreCase))
            .Select(parts => parts.Length == 2 ? Uri.UnescapeDataString(parts[1]) : string.Empty)
            .ToArray();
        // The value must be 1 to 16 hex digits with no 0x prefix; for example, txTime=5F5E1000
        // parses to 1,600,000,000 seconds. A missing, repeated or valueless txTime fails here.
        if (values.Length != 1 || values[0].Length is < 1 or > 16 ||
            !long.TryParse(
                values[0],
                NumberStyles.AllowHexSpecifier,
                CultureInfo.InvariantCulture,
                out var unixSeconds))
        {
            throw new InvalidOperationException("The configured CLIENT_PUSH URL has no valid unique expiry.");
        }

        try
        {
            return DateTimeOffset.FromUnixTimeSeconds(unixSeconds).ToUniversalTime();
        }
        catch (ArgumentOutOfRangeException)
        {
            throw new InvalidOperationException("The configured CLIENT_PUSH URL expiry is outside the supported range.");
        }
    }

    private static string Unquote(string value)
    {
        // Strips only one matching pair of outer quotes. "abc' or a lone " stays as it is, and
        // whitespace inside the quotes is kept.
        if (value.Length >= 2 &&
            ((value[0] == '"' && value[^1] == '"') || (value[0] == '\'' && value[^1] == '\'')))
        {
            return value[1..^1];
        }

        return value;
    }
}
