namespace Quasavex.Broadcaster.Core.Security;

/// <summary>
/// Decides which control-center addresses a transport mode may use. Anything not named here is
/// refused, including an unknown mode.
/// </summary>
public static class ControlCenterAddressPolicy
{
    public static bool IsAllowed(Uri address, ControlCenterTransportMode transportMode)
    {
        if (address is null || !address.IsAbsoluteUri || string.IsNullOrWhiteSpace(address.Host))
        {
            return false;
        }

        bool secure = string.Equals(address.Scheme, "wss", StringComparison.OrdinalIgnoreCase);
        return transportMode switch
        {
            ControlCenterTransportMode.TrustedWss => secure,
            // Plain ws is only for local manual testing, so it may never leave this machine.
            ControlCenterTransportMode.LocalManualTestLoopbackWs => secure
                || (string.Equals(address.Scheme, "ws", StringComparison.OrdinalIgnoreCase) && address.IsLoopback),
            _ => false
        };
    }
}
