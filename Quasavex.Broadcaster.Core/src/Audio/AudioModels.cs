namespace Quasavex.Broadcaster.Core.Audio;

/// <summary>
/// A Windows capture endpoint. StableId is the identity every policy compares; DisplayName is the
/// label Windows shows, which is only matched against browser labels and reported in heartbeats.
/// </summary>
public sealed record AudioEndpoint(string StableId, string DisplayName);

/// <summary>
/// One capture callback of little-endian signed 16-bit PCM.
/// </summary>
public sealed record Pcm16AudioFrame(
    ReadOnlyMemory<byte> Data,
    int SampleRate,
    int Channels,
    DateTimeOffset CapturedAt);

/// <summary>
/// Each capture event carries the generation of the capture run that raised it, so a late event
/// from an earlier run can be told apart.
/// </summary>
public sealed class Pcm16AudioFrameEventArgs : EventArgs
{
    public Pcm16AudioFrameEventArgs(Pcm16AudioFrame frame, long localSessionGeneration)
    {
        Frame = frame;
        LocalSessionGeneration = localSessionGeneration;
    }

    public Pcm16AudioFrame Frame { get; }
    public long LocalSessionGeneration { get; }
}

public sealed class AudioCaptureStoppedEventArgs : EventArgs
{
    public AudioCaptureStoppedEventArgs(long localSessionGeneration)
    {
        LocalSessionGeneration = localSessionGeneration;
    }

    public long LocalSessionGeneration { get; }
}

public sealed class AudioCaptureFaultEventArgs : EventArgs
{
    public AudioCaptureFaultEventArgs(Exception exception, long localSessionGeneration)
    {
        Exception = exception;
        LocalSessionGeneration = localSessionGeneration;
    }

    public Exception Exception { get; }
    public long LocalSessionGeneration { get; }
}
