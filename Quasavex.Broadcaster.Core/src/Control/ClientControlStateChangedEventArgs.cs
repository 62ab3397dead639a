/*
 * Event data pairing a control connection state with an optional error code; a null error code is
 * stored as given.
 */
using Quasavex.Broadcaster.Core.Abstractions;

namespace Quasavex.Broadcaster.Core.Control;

public sealed class ClientControlStateChangedEventArgs : EventArgs
{
    public ClientControlStateChangedEventArgs(ControlConnectionState state, string? errorCode)
    {
        State = state;
        ErrorCode = errorCode;
    }

    public ControlConnectionState State { get; }

    public string? ErrorCode { get; }
}
