namespace Quasavex.Broadcaster.Core.Security;

/// <summary>
/// Holds a CLIENT bearer value without exposing it in logs or diagnostic string output.
/// </summary>
public sealed class SensitiveClientToken
{
    private readonly string _plaintext;

    /// <summary>
    /// Rejects null, blank and any value containing whitespace, including leading or trailing
    /// padding.
    /// </summary>
    public SensitiveClientToken(string plaintext)
    {
        if (string.IsNullOrWhiteSpace(plaintext) || plaintext.Any(char.IsWhiteSpace))
        {
            throw new ArgumentException(
                "The CLIENT token must be non-empty and contain no whitespace.",
                nameof(plaintext));
        }

        _plaintext = plaintext;
    }

    /// <summary>
    /// The plaintext can only be reached inside the callback, and ToString always returns the
    /// redacted marker.
    /// </summary>
    public TResult Use<TResult>(Func<string, TResult> operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        return operation(_plaintext);
    }

    public override string ToString() => SensitiveUrl.RedactedCredentialValue;
}
