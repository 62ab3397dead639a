/*
 * Exception whose message and Code both hold one protocol error code; each constructor checks the
 * code before the base Exception is built.
 */
namespace Quasavex.Broadcaster.Core.Control;

public sealed class ClientControlProtocolException : Exception
{
    public ClientControlProtocolException(string code)
        : base(RequireCode(code))
    {
        Code = code;
    }

    public ClientControlProtocolException(string code, Exception innerException)
        : base(RequireCode(code), innerException)
    {
        Code = code;
    }

    public string Code { get; }

    private static string RequireCode(string code)
    {
        // Null, empty or whitespace-only codes throw ArgumentException, so no instance exists
        // without a usable Code.
        if (string.IsNullOrWhiteSpace(code))
        {
            throw new ArgumentException("A protocol error code is required.", nameof(code));
        }

        return code;
    }
}
