/*
 * Declares the control-center transport modes and a store that loads and saves a
 * ControlCenterProfile.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Quasavex.Broadcaster.Core.Security
{
    public enum ControlCenterTransportMode
    {
        TrustedWss,
        LocalManualTestLoopbackWs
    }

    public interface IControlCenterProfileStore
    {
        /// <summary>
        /// A null result means there is no profile to use.
        /// </summary>
        Task<ControlCenterProfile?> LoadAsync(CancellationToken cancellationToken);
        Task SaveAsync(ControlCenterProfile profile, CancellationToken cancellationToken);
    }

}
