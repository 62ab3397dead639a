namespace Quasavex.Broadcaster.Windows.Control;

/// <summary>
/// A failure of the control-center connection, named by an upper-case code that diagnostics
/// classify.
/// </summary>
internal sealed class ClientControlTransportException : Exception
{
    public ClientControlTransportException(string code)
        : base(code)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        Code = code;
    }

    public string Code { get; }
}
