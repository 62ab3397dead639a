using System.Threading;
using System.Threading.Tasks;
using Quasavex.Broadcaster.Core.Audio;

namespace Quasavex.Broadcaster.Core.Devices
{
    /// <summary>
    /// Lets callers tell a fresh start from a no-op, a device switch or a recovery.
    /// </summary>
    public enum EndpointLifecycleOutcome
    {
        Started,
        AlreadyRunning,
        Switched,
        Recovered,
        IgnoredNotRequested,
        Stopped,
        AlreadyStopped,
        /// <summary>
        /// A newer start or stop was published while this request waited, so it did not act.
        /// </summary>
        IgnoredSuperseded
    }

    /// <summary>
    /// Media pipeline bound to a single endpoint; ActiveEndpointId names the endpoint it is running
    /// on, or is null.
    /// </summary>
    public interface IEndpointMediaLifecycle
    {
        bool IsRunning { get; }

        string? ActiveEndpointId { get; }

        Task StartAsync(AudioEndpoint endpoint, CancellationToken cancellationToken);

        Task StopAsync(CancellationToken cancellationToken);
    }
}
