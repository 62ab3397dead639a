/*
 * Event data carrying one immutable 64-bit generation number, fixed at construction.
 */
namespace Quasavex.Broadcaster.Core.Coordination;

public sealed class MediaGenerationInvalidatedEventArgs : EventArgs
{
    public MediaGenerationInvalidatedEventArgs(long generation)
    {
        Generation = generation;
    }

    public long Generation { get; }
}
