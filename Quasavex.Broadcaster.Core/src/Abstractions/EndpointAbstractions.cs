/*
 * Declares the audio-input contracts: a catalog that lists active capture endpoints, a probe that
 * narrows such a list to microphone candidates, and a capture source that runs on one endpoint and
 * raises PCM frames, stop and fault events.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Quasavex.Broadcaster.Core.Audio;

namespace Quasavex.Broadcaster.Core.Abstractions
{
    public interface IAudioEndpointCatalog
    {
        Task<IReadOnlyList<AudioEndpoint>> GetActiveCaptureEndpointsAsync(
            CancellationToken cancellationToken);
    }

    public interface ILiveCompanionDeviceProbe
    {
        /// <summary>
        /// Takes the same list type the catalog returns, so the catalog's result can be passed
        /// straight in.
        /// </summary>
        Task<IReadOnlyList<AudioEndpoint>> FindActiveMicrophoneCandidatesAsync(
            IReadOnlyList<AudioEndpoint> endpoints,
            CancellationToken cancellationToken);
    }

    public interface IAudioCapture
    {
        bool IsRunning { get; }
        string? ActiveEndpointId { get; }

        event EventHandler<Pcm16AudioFrameEventArgs>? FrameCaptured;
        event EventHandler<AudioCaptureStoppedEventArgs>? Stopped;
        event EventHandler<AudioCaptureFaultEventArgs>? Faulted;

        /// <summary>
        /// The generation passed here lets capture events be related to the start call that
        /// produced them.
        /// </summary>
        Task StartAsync(AudioEndpoint endpoint, long localSessionGeneration, CancellationToken cancellationToken);
        Task StopAsync(CancellationToken cancellationToken);
    }
}
