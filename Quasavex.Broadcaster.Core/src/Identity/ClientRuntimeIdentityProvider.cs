/*
 * Supplies one runtime identity per provider instance. The boot ID is fixed at construction from a
 * GUID. The client ID is loaded from the store on the first GetAsync and then cached. A
 * single-slot semaphore with a second check under it lets concurrent first callers share one store
 * call, while later calls return the cached value without waiting.
 */
namespace Quasavex.Broadcaster.Core.Identity;

public sealed class ClientRuntimeIdentityProvider
{
    private readonly IStableClientIdStore _clientIdStore;
    private readonly string _bootId;
    private readonly SemaphoreSlim _initializationGate = new(1, 1);
    private ClientRuntimeIdentity? _cachedIdentity;

    public ClientRuntimeIdentityProvider(
        IStableClientIdStore clientIdStore,
        Func<Guid>? bootIdFactory = null)
    {
        _clientIdStore = clientIdStore ?? throw new ArgumentNullException(nameof(clientIdStore));
        var newBootId = bootIdFactory ?? Guid.NewGuid;
        var rawBootId = newBootId();
        if (rawBootId == Guid.Empty)
            throw new ArgumentException("The boot ID factory returned an empty identifier.", nameof(bootIdFactory));
        // Format N writes 32 hex digits with no hyphens, so the result is "boot-" followed by 32
        // characters.
        _bootId = $"boot-{rawBootId:N}";
    }

    public async Task<ClientRuntimeIdentity> GetAsync(CancellationToken cancellationToken)
    {
        var identity = Volatile.Read(ref _cachedIdentity);
        if (identity is not null)
            return identity;

        await _initializationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again under the gate because another caller may have cached the identity
            // while this one was waiting.
            identity = _cachedIdentity;
            if (identity is not null)
                return identity;

            // If the store throws or the call is cancelled, nothing is cached, and the next call
            // tries again.
            var clientId = await _clientIdStore.LoadOrCreateAsync(cancellationToken).ConfigureAwait(false);
            identity = new ClientRuntimeIdentity(clientId, _bootId);
            Volatile.Write(ref _cachedIdentity, identity);
            return identity;
        }
        finally
        {
            _initializationGate.Release();
        }
    }
}
