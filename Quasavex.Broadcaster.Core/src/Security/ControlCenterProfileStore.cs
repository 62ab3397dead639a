/*
 * Holds a control-center endpoint and CLIENT token as one validated profile, and defines an
 * exception for profile-store failures that carries a non-blank error code.
 */
namespace Quasavex.Broadcaster.Core.Security;

public sealed class ControlCenterProfile
{
    public ControlCenterProfile(
        Uri centerUri,
        SensitiveClientToken clientToken,
        ControlCenterTransportMode transportMode = ControlCenterTransportMode.TrustedWss)
    {
        ArgumentNullException.ThrowIfNull(centerUri);
        ArgumentNullException.ThrowIfNull(clientToken);
        // The address must pass ControlCenterAddressPolicy for the chosen transport mode, which
        // defaults to TrustedWss; otherwise construction fails.
        if (!ControlCenterAddressPolicy.IsAllowed(centerUri, transportMode))
        {
            throw new ArgumentException(
                "The control-center address is not allowed for the selected transport mode.",
                nameof(centerUri));
        }

        CenterUri = centerUri;
        ClientToken = clientToken;
        TransportMode = transportMode;
    }

    public Uri CenterUri { get; }

    public SensitiveClientToken ClientToken { get; }

    public ControlCenterTransportMode TransportMode { get; }

    /// <summary>
    /// Returns a fixed placeholder, so neither the URI nor the token appears in string output.
    /// </summary>
    public override string ToString() => "[CONTROL_CENTER_PROFILE]";
}

public sealed class ControlCenterProfileStoreException : Exception
{
    public ControlCenterProfileStoreException(string code)
        : base(code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            throw new ArgumentException("A non-empty error code is required.", nameof(code));
        }

        Code = code;
    }

    public string Code { get; }
}
