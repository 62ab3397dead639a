/*
 * Redacts secrets from diagnostic text using hand-written character scans rather than regular
 * expressions. Sanitize runs four passes in a fixed order, and each pass takes the previous pass's
 * output. The passes handle named secrets such as "password=…" or "Bearer …", a trailing
 * parenthesized IPv4 address, the part of a broadcast URL after its host, and a trailing
 * parenthesized device ID. The two string-building passes walk the text once, copying characters
 * into a list; at each match they append a redacted form and jump past the consumed text. The two
 * suffix passes look only at the last " (" group, and only when the text ends with ')'.
 */
namespace Quasavex.Broadcaster.Core;

/// <summary>
/// Sanitizes user-facing diagnostics before they are shown, copied, or saved.
/// </summary>
/// <remarks>
/// The implementation is hand-written so this low-level contract layer does not depend on BCL generated regex source
/// being precompiled while the Core library is being built.
/// </remarks>
public static class DiagnosticTextSanitizer
{
    /// <summary>
    /// Replaces a secret value or a device ID; any name, separator or " (" before it is kept.
    /// </summary>
    private const string SensitivePlaceholder = "[REDACTED]";
    /// <summary>
    /// Replaces the whole trailing " (address)" group, including its leading space and both
    /// parentheses.
    /// </summary>
    private const string LocalPathPlaceholder = "[LOCAL_PATH]";

    /// <summary>
    /// Input is lower-cased with char.ToLowerInvariant before it is compared, so every entry must
    /// stay lower case. A match counts only when a word boundary comes before it and white space,
    /// ':' or '=' comes after it.
    /// </summary>
    private static readonly string[] SensitiveValueAnchors =
    [
        "authorization",
        "bearer",
        "userkey",
        "streamkey",
        "password",
        "secret",
        "token",
        "pd="
    ];

    /// <summary>
    /// Returns diagnostic text with common secret-bearing values redacted.
    /// </summary>
    public static string Sanitize(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            // Null becomes an empty string and an empty string is returned as it is, so callers
            // never get null back.
            return value ?? string.Empty;
        }

        // The innermost call runs first. The local-path and device-ID passes both inspect the same
        // trailing " (…)" group. The local-path pass removes the closing parenthesis, so after it
        // has replaced the group the device-ID pass finds nothing; at most one of the two replaces
        // that group.
        return SanitizeDeviceIdSuffix(
            SanitizeBroadcastUrlValues(
                SanitizeLocalPathSuffix(
                    SanitizeNamedSecretPatterns(value))));
    }

    private static string SanitizeDeviceIdSuffix(string value)
    {
        const string prefix = " (";
        const string suffix = ")";
        const int deviceIdLength = 9;

        // Only the last " (" group is examined, and the text must end with ')'.
        var lastStart = value.LastIndexOf(prefix, StringComparison.Ordinal);
        if (lastStart < 0 || !value.EndsWith(suffix, StringComparison.Ordinal))
        {
            return value;
        }

        var digitStart = lastStart + prefix.Length;
        var digitEnd = value.Length - suffix.Length;
        // The group must be four characters, a ':' and four more characters. The loop below skips
        // the colon's position and requires a hex digit in every other position.
        if (digitEnd - digitStart != deviceIdLength || value[digitStart + 4] != ':')
        {
            return value;
        }

        for (var i = digitStart; i < digitEnd; i++)
        {
            if (i == digitStart + 4)
            {
                continue;
            }

            if (!IsAsciiHexDigit(value[i]))
            {
                return value;
            }
        }

        // Everything from the " (" onward is replaced, so "Camera (1a2b:3c4d)" becomes "Camera
        // ([REDACTED])".
        return string.Concat(value.AsSpan(0, lastStart), $" ({SensitivePlaceholder})");
    }

    private static string SanitizeLocalPathSuffix(string value)
    {
        const string prefix = " (";
        const string suffix = ")";
        const int ipv4MinLength = 7;

        var lastStart = value.LastIndexOf(prefix, StringComparison.Ordinal);
        if (lastStart < 0 || !value.EndsWith(suffix, StringComparison.Ordinal))
        {
            return value;
        }

        var ipStart = lastStart + prefix.Length;
        var ipEnd = value.Length - suffix.Length;
        if (ipEnd - ipStart < ipv4MinLength)
        {
            return value;
        }

        var ip = value.AsSpan(ipStart, ipEnd - ipStart);
        if (!IsIpv4(ip))
        {
            return value;
        }

        // The space, both parentheses and the address are all replaced by the placeholder, which
        // follows the preceding text directly.
        return string.Concat(value.AsSpan(0, lastStart), LocalPathPlaceholder);
    }

    private static string SanitizeBroadcastUrlValues(string value)
    {
        var span = value.AsSpan();
        // The list starts at the input's length as its capacity; redaction can make the result
        // longer or shorter, and the list grows as needed.
        var result = new List<char>(value.Length);
        var index = 0;

        while (index < value.Length)
        {
            // No scheme starts at this position, so one character is copied and the scan moves on.
            if (!TryMatchBroadcastUrlScheme(span, index, out var schemeLength))
            {
                result.Add(value[index]);
                index++;
                continue;
            }

            for (var i = 0; i < schemeLength; i++)
            {
                result.Add(value[index + i]);
            }

            var urlIndex = index + schemeLength;
            // A scheme name not followed by ':' (as in "httpserver") stays as ordinary text, and
            // scanning resumes right after it.
            if (urlIndex >= value.Length || value[urlIndex] != ':')
            {
                index = urlIndex;
                continue;
            }

            // A ':' without "//" after it is copied, and scanning resumes after the colon.
            if (urlIndex + 2 >= value.Length || value[urlIndex + 1] != '/' || value[urlIndex + 2] != '/')
            {
                result.Add(':');
                index = urlIndex + 1;
                continue;
            }

            const string protocolSlashes = "//";
            // Copies three characters: the ':' and both slashes.
            for (var i = urlIndex; i <= urlIndex + protocolSlashes.Length; i++)
            {
                result.Add(value[i]);
            }

            var tokenIndex = urlIndex + 1 + protocolSlashes.Length;
            // The URL runs until white space, a quote, '<', '>', ',' or ';', or the end of the
            // text.
            var tokenEnd = ConsumeBroadcastUrlToken(span, tokenIndex);
            // Only the host stays readable: user info, the path (which can name a stream key) and
            // the query (which carries the signature) are redacted.
            var token = span[tokenIndex..tokenEnd];
            var authorityEnd = token.IndexOfAny('/', '?', '#');
            var authority = authorityEnd < 0 ? token : token[..authorityEnd];
            // LastIndexOf returns -1 when there is no '@', so the slice starts at 0 and the whole
            // authority is kept. Otherwise everything up to and including the last '@' is dropped.
            authority = authority[(authority.LastIndexOf('@') + 1)..];
            result.AddRange(authority);
            if (authority.Length != token.Length)
            {
                result.AddRange($"/{SensitivePlaceholder}");
            }

            index = tokenEnd;
        }

        return new string([.. result]);
    }

    private static int ConsumeBroadcastUrlToken(ReadOnlySpan<char> value, int index)
    {
        for (var i = index; i < value.Length; i++)
        {
            var ch = value[i];

            if (char.IsWhiteSpace(ch) || ch is '"' or '\'' or '<' or '>' or ',' or ';')
            {
                return i;
            }
        }

        return value.Length;
    }

    /// <summary>
    /// At each position where an anchor name starts and its value can be redacted,
    /// TryRedactNamedSensitiveValue appends the name, separator and placeholder and moves index
    /// past the value. Otherwise one character is copied and the scan advances by one.
    /// </summary>
    private static string SanitizeNamedSecretPatterns(string value)
    {
        var span = value.AsSpan();
        var result = new List<char>(value.Length);
        var index = 0;

        while (index < value.Length)
        {
            if (TryMatchSensitiveValueName(span, index, out var matchLength) && TryRedactNamedSensitiveValue(value, result, ref index, matchLength))
            {
                continue;
            }

            result.Add(value[index]);
            index++;
        }

        return new string([.. result]);
    }

    /// <summary>
    /// Tries each anchor in order at index, comparing case-insensitively. It reports the name's
    /// length only when white space, ':' or '=' follows the name and a word boundary precedes it.
    /// Example: "tokens=1" fails because 's' follows "token", while "Token: x" matches with length
    /// 5.
    /// </summary>
    private static bool TryMatchSensitiveValueName(ReadOnlySpan<char> value, int index, out int matchLength)
    {
        foreach (var key in SensitiveValueAnchors)
        {
            var length = 0;
            while (length < key.Length)
            {
                if (index + length >= value.Length)
                {
                    break;
                }

                if (char.ToLowerInvariant(value[index + length]) != key[length])
                {
                    break;
                }

                length++;
            }

            if (length != key.Length)
            {
                continue;
            }

            // An anchor that carries its own '=' ("pd=") ends before it, so the '=' is read as
            // its separator like any other name's.
            var nameLength = key[^1] == '=' ? length - 1 : length;
            if (!TryMatchSensitiveValueName(value[(index + nameLength)..], out matchLength))
            {
                continue;
            }

            if (IsPreWordCharBoundary(value, index))
            {
                matchLength = nameLength;
                return true;
            }
        }

        matchLength = 0;
        return false;
    }

    private static bool TryMatchSensitiveValueName(ReadOnlySpan<char> value, out int matchLength)
    {
        // A name at the very end of the text has nothing after it and does not match.
        if (value.Length == 0)
        {
            matchLength = 0;
            return false;
        }

        // A name counts only where it ends: at white space or a separator, which
        // TryRedactNamedSensitiveValue then reads.
        if (value[0] is not ('=' or ':') && !char.IsWhiteSpace(value[0]))
        {
            matchLength = 0;
            return false;
        }

        matchLength = value.Length;
        return true;
    }

    /// <summary>
    /// Returns false with index unchanged when no value can be found, so the caller copies one
    /// character and keeps scanning. Example: "password = 'a b'" keeps "password = " and replaces
    /// "'a b'", quotes included, giving "password = [REDACTED]".
    /// </summary>
    private static bool TryRedactNamedSensitiveValue(string source, List<char> result, ref int index, int matchLength)
    {
        var separator = index + matchLength;
        // Nothing follows the name, so there is no separator to read.
        if (separator >= source.Length)
        {
            return false;
        }

        var separatorPrefix = separator;
        while (separatorPrefix < source.Length && char.IsWhiteSpace(source[separatorPrefix]))
        {
            separatorPrefix++;
        }

        if (separatorPrefix >= source.Length)
        {
            return false;
        }

        var separatorChar = source[separatorPrefix];
        // "Bearer" takes its credential after white space alone; every other name needs ':' or '='.
        var namedSeparator = separatorChar is ':' or '=';
        // The condition separatorPrefix > separator means at least one white-space character came
        // between "bearer" and its credential.
        var bearerCredential = !namedSeparator && separatorPrefix > separator
            && source.AsSpan(index, matchLength).Equals("bearer", StringComparison.OrdinalIgnoreCase);
        if (!namedSeparator && !bearerCredential)
        {
            return false;
        }

        // A bearer credential begins at the first character that is not white space. Any other
        // value begins after the ':' or '=', with further white space skipped.
        var valueStart = bearerCredential ? separatorPrefix : separatorPrefix + 1;
        while (valueStart < source.Length && char.IsWhiteSpace(source[valueStart]))
        {
            valueStart++;
        }

        // ConsumeSensitiveValueEnd returns valueStart when the text ends there or the value begins
        // with one of its stop characters, which gives an empty value.
        var valueEnd = ConsumeSensitiveValueEnd(source, valueStart);
        // A value that is itself a secret's name ("Authorization: Bearer …") is left to that name's
        // own match, which redacts the credential behind it.
        if (valueEnd == valueStart || TryMatchSensitiveValueName(source, valueStart, out _))
        {
            return false;
        }

        // The name and everything up to the value's first character (white space and the
        // separator) are kept verbatim; only the value itself is replaced.
        AppendRange(result, source, index, separator);
        AppendRange(result, source, separator, valueStart);
        result.AddRange(SensitivePlaceholder);

        // Moving index past the value lets the caller continue scanning right after it.
        index = valueEnd;
        return true;
    }

    private static bool TryMatchBroadcastUrlScheme(ReadOnlySpan<char> value, int index, out int schemeLength)
    {
        ReadOnlySpan<string> schemes = ["webrtc", "https", "http", "rtmps", "rtmp", "trtc"];

        foreach (var scheme in schemes)
        {
            var length = 0;
            while (length < scheme.Length)
            {
                if (index + length >= value.Length)
                {
                    break;
                }

                if (char.ToLowerInvariant(value[index + length]) != scheme[length])
                {
                    break;
                }

                length++;
            }

            if (length != scheme.Length)
            {
                continue;
            }

            if (IsPreWordCharBoundary(value, index))
            {
                schemeLength = length;
                return true;
            }
        }

        schemeLength = 0;
        return false;
    }

    /// <summary>
    /// Returns the index just past a sensitive value. A value that opens with a quote runs to the
    /// matching quote on the same line, quotes included. Any other value ends at the first white
    /// space or listed punctuation.
    /// </summary>
    private static int ConsumeSensitiveValueEnd(string value, int index)
    {
        if (index >= value.Length)
        {
            return index;
        }

        var quote = value[index];
        if (quote is '"' or '\'')
        {
            var closingQuote = index + 1;
            while (closingQuote < value.Length)
            {
                if (value[closingQuote] == quote)
                {
                    return closingQuote + 1;
                }

                if (value[closingQuote] is '\r' or '\n')
                {
                    break;
                }

                closingQuote++;
            }
        }

        for (var i = index; i < value.Length; i++)
        {
            var ch = value[i];

            if (ch is '"' or '\'' or ',' or '\r' or '\n' or ';' or '#' or '(' or ')')
            {
                return i;
            }

            if (char.IsWhiteSpace(ch) || ch is '<' or '>')
            {
                return i;
            }
        }

        return value.Length;
    }

    /// <summary>
    /// Copies source from start up to but not including end; when end is not greater than start,
    /// nothing is copied.
    /// </summary>
    private static void AppendRange(List<char> result, string source, int start, int end)
    {
        for (var i = start; i < end; i++)
        {
            result.Add(source[i]);
        }
    }

    /// <summary>
    /// True at the start of the text or when the previous character is not a letter, digit, '_' or
    /// '-'. So an anchor inside a longer identifier such as "mytoken" or "stream-token" does not
    /// match at that position.
    /// </summary>
    private static bool IsPreWordCharBoundary(ReadOnlySpan<char> value, int index) => index <= 0 || (!char.IsLetterOrDigit(value[index - 1]) && value[index - 1] is not '_' and not '-');

    private static bool IsAsciiHexDigit(char value) => value is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F';

    private static bool IsIpv4(ReadOnlySpan<char> value)
    {
        var parts = new List<string>(4);
        var start = 0;

        // The loop runs one step past the end so that the final part is handled as though a '.'
        // followed it.
        for (var i = 0; i <= value.Length; i++)
        {
            var isDelimiter = i == value.Length || value[i] is '.';
            if (!isDelimiter)
            {
                continue;
            }

            if (i == start)
            {
                return false;
            }

            var segment = value[start..i];
            if (segment.Length is 0 or > 3)
            {
                return false;
            }

            if (!int.TryParse(segment.ToString(), out var parsed) || parsed < 0 || parsed > 255)
            {
                return false;
            }

            if (segment.Length > 1 && segment[0] == '0')
            {
                return false;
            }

            parts.Add(segment.ToString());
            start = i + 1;
            // A fifth part fails at once, without scanning the rest.
            if (parts.Count > 4)
            {
                return false;
            }
        }

        return parts.Count == 4;
    }
}
