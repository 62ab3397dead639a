/*
 * Immutable pairing of a client ID and a boot ID, both checked as non-blank when the record is
 * constructed.
 */
namespace Quasavex.Broadcaster.Core.Identity;

public sealed record ClientRuntimeIdentity
{
    public ClientRuntimeIdentity(string clientId, string bootId)
    {
        ClientId = RequireIdentifier(clientId, nameof(clientId));
        BootId = RequireIdentifier(bootId, nameof(bootId));
    }

    public string ClientId { get; }

    public string BootId { get; }

    /// <summary>
    /// Shared within the assembly by other constructors. It returns the value unchanged, and null,
    /// empty or whitespace-only input throws ArgumentException naming the caller's parameter.
    /// </summary>
    internal static string RequireIdentifier(string value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("A non-empty identifier is required.", parameterName);
        return value;
    }
}
