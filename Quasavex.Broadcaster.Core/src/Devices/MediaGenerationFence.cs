/*
 * Keeps one active generation number, read and changed with Interlocked so callers on any thread
 * can check it without locks. Zero means that no generation is active.
 */
namespace Quasavex.Broadcaster.Core.Devices;

/// <summary>
/// Tracks the active media generation so that work from other generations can be rejected.
/// </summary>
public sealed class MediaGenerationFence
{
    private long _activeGeneration;
    public long ActiveGeneration => Interlocked.Read(ref _activeGeneration);

    public void Activate(long generation)
    {
        if (generation < 1) throw new ArgumentOutOfRangeException(nameof(generation));
        Interlocked.Exchange(ref _activeGeneration, generation);
    }

    /// <summary>
    /// Zero, meaning inactive, is never accepted.
    /// </summary>
    public bool Accepts(long generation) => generation >= 1 && Interlocked.Read(ref _activeGeneration) == generation;

    /// <summary>
    /// Clears only if this generation is still active, so a stale invalidation cannot cancel a
    /// newer one.
    /// </summary>
    public bool TryInvalidate(long generation)
        => generation >= 1 && Interlocked.CompareExchange(ref _activeGeneration, 0, generation) == generation;

    public void Invalidate() => Interlocked.Exchange(ref _activeGeneration, 0);
}
