/*
 * Declares a store that returns a non-nullable client id string.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Quasavex.Broadcaster.Core.Identity
{
    public interface IStableClientIdStore
    {
        Task<string> LoadOrCreateAsync(CancellationToken cancellationToken);
    }
}
