/*
 * Exception whose message is its code. A null or blank code makes the constructor throw
 * ArgumentException instead.
 */
namespace Quasavex.Broadcaster.Core.Identity;

public sealed class ClientIdentityStoreException : Exception
{
    public ClientIdentityStoreException(string code) : base(code)
    {
        Code = ClientRuntimeIdentity.RequireIdentifier(code, nameof(code));
    }

    public string Code { get; }
}
