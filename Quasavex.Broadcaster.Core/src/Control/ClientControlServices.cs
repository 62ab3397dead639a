/*
 * Declares the client control-channel services. A transport opens a disposable text connection for
 * a client id, and the codec serializes the register message and parses its ack. Each parsed
 * command then goes to the dispatcher, and the codec turns the command plus its dispatch result
 * into an ack string. Separate services handle the capture session, stream-code selection and the
 * capture endpoint chosen for a start command.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Quasavex.Broadcaster.Core.Audio;
using Quasavex.Broadcaster.Core.Devices;
using Quasavex.Broadcaster.Core.Identity;
using Quasavex.Broadcaster.Core.Protocol;
using Quasavex.Broadcaster.Core.Security;

namespace Quasavex.Broadcaster.Core.Control
{
    public interface IReconnectDelayPolicy
    {
        /// <summary>
        /// The delay depends only on the consecutive-failure count; no other state passes through
        /// this interface.
        /// </summary>
        TimeSpan GetDelay(int consecutiveFailureCount);
    }

    /// <summary>
    /// Implements IAsyncDisposable, so a holder releases it with await using or DisposeAsync.
    /// </summary>
    public interface IClientControlConnection : IAsyncDisposable
    {
        Task SendTextAsync(string message, CancellationToken cancellationToken);
        /// <summary>
        /// Incoming text is read as an async stream, consumed with await foreach and ended through
        /// the token.
        /// </summary>
        IAsyncEnumerable<string> ReadTextMessagesAsync(CancellationToken cancellationToken);
    }

    public interface IClientControlTransport
    {
        Task<IClientControlConnection> ConnectAsync(string clientId, CancellationToken cancellationToken);
    }

    public interface IClientControlMessageCodec
    {
        string SerializeRegister(ClientRuntimeIdentity identity);
        /// <summary>
        /// Both parse methods receive the expected client id, so the message can be checked against
        /// this client while it is parsed.
        /// </summary>
        ClientRegisterAckWire ParseRegisterAck(string json, string expectedClientId);
        ClientControlCommandWire ParseCommand(string json, string expectedClientId, TimeProvider? timeProvider = null);
        string SerializeHeartbeat(ClientHeartbeat heartbeat);
        /// <summary>
        /// Takes the parsed command and the dispatcher's result together, plus the time the outcome
        /// was observed.
        /// </summary>
        string SerializeCommandAck(
            ClientControlCommandWire command,
            string clientId,
            ClientCommandDispatchResult result,
            DateTimeOffset observedAt);
    }

    public interface IClientControlCommandDispatcher
    {
        Task<ClientCommandDispatchResult> DispatchAsync(
            ClientControlCommandWire command,
            CancellationToken cancellationToken);
    }

    public interface IClientSessionService
    {
        /// <summary>
        /// Returns null when there is no current session; the identity it returns is what StopAsync
        /// takes.
        /// </summary>
        Task<ClientSessionIdentity?> GetCurrentAsync(CancellationToken cancellationToken);
        Task<ClientSessionStartResult> StartAsync(Guid requestId, CancellationToken cancellationToken);
        Task<ClientSessionStopResult> StopAsync(ClientSessionIdentity session, CancellationToken cancellationToken);
    }

    public interface IClientStreamCodeService
    {
        Task<ClientStreamCodeList> ListAsync(CancellationToken cancellationToken);
        Task<ClientStreamCodeAssignment> GetCurrentAsync(CancellationToken cancellationToken);
        Task<ClientStreamCodeAssignment> SelectAsync(
            string streamCode,
            CancellationToken cancellationToken);
        Task ReleaseAsync(CancellationToken cancellationToken);
    }

    public interface IClientCaptureEndpointProvider
    {
        /// <summary>
        /// Returns a ValueTask, so a caller should await the result only once.
        /// </summary>
        ValueTask<AudioEndpoint> GetSelectedEndpointAsync(
            StartCaptureTask command,
            CancellationToken cancellationToken);
    }

    public enum ClientSessionStopStatus
    {
        Draining,
        Finalized
    }
}
