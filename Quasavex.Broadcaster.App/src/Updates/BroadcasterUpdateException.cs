namespace Quasavex.Broadcaster.App.Updates;

internal sealed class BroadcasterUpdateException : Exception
{
    /// <summary>
    /// The code doubles as the message, so a log line names the failure without the inner detail.
    /// </summary>
    public BroadcasterUpdateException(string code)
        : base(code)
    {
        Code = code;
    }

    public BroadcasterUpdateException(string code, Exception innerException)
        : base(code, innerException)
    {
        Code = code;
    }

    public string Code { get; }
}
