/*
 * Declares the outbound audio publisher contract. A publisher is started with a PublishSession
 * holding the task context, a signed push URL with its expiry and a local session generation, then
 * takes PCM frames and signed-URL refreshes until stopped. It reports progress through
 * state-change and fault events. Both event-args types carry the session generation, so a receiver
 * can tell which started session an event comes from.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Quasavex.Broadcaster.Core.Devices;
using Quasavex.Broadcaster.Core.Protocol;
using Quasavex.Broadcaster.Core.Security;

namespace Quasavex.Broadcaster.Core.Abstractions
{
    public enum PublisherTransportKind
    {
        Mock,
        TencentCloudCssWebRtc
    }

    /// <summary>
    /// Unavailable is the first member and therefore the default value of an unset field.
    /// </summary>
    public enum PublisherState
    {
        Unavailable,
        Idle,
        Connecting,
        Publishing,
        Reconnecting,
        Simulated,
        Stopping,
        Stopped,
        Faulted
    }

    public interface IAudioPublisher
    {
        PublisherTransportKind TransportKind { get; }
        PublisherState State { get; }

        event EventHandler<PublisherStateChangedEventArgs>? StateChanged;
        event EventHandler<PublisherFaultEventArgs>? Faulted;

        Task StartAsync(PublishSession session, CancellationToken cancellationToken);

        /// <summary>Publish one PCM frame.</summary>
        Task PublishAsync(Audio.Pcm16AudioFrame frame, CancellationToken cancellationToken);

        Task UpdateSignedUrlAsync(RefreshSignedUrl refresh, CancellationToken cancellationToken);

        Task StopAsync(CancellationToken cancellationToken);
    }

    /// <summary>
    /// The URL expiry is held apart from the URL itself, and PublisherInputId defaults to null when
    /// omitted. Being a positional record, two sessions with the same values compare equal.
    /// </summary>
    public sealed record PublishSession(
        TaskContext Context,
        SensitiveUrl SignedPushUrl,
        DateTimeOffset UrlExpiresAt,
        long LocalSessionGeneration,
        string? PublisherInputId = null);

    public sealed class PublisherStateChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Diagnostic is optional and stays null unless a caller supplies it.
        /// </summary>
        public PublisherStateChangedEventArgs(PublisherState state, long localSessionGeneration, string? diagnostic = null)
        {
            State = state;
            LocalSessionGeneration = localSessionGeneration;
            Diagnostic = diagnostic;
        }

        public PublisherState State { get; }
        public long LocalSessionGeneration { get; }
        public string? Diagnostic { get; }
    }

    public sealed class PublisherFaultEventArgs : EventArgs
    {
        public PublisherFaultEventArgs(
            System.Exception exception,
            long localSessionGeneration)
        {
            Exception = exception;
            LocalSessionGeneration = localSessionGeneration;
        }

        public System.Exception Exception { get; }
        public long LocalSessionGeneration { get; }
    }
}
