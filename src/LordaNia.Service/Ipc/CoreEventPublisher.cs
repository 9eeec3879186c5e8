/*
 * Pushes the engine's application state and protection level to IPC clients. The constructor
 * subscribes to both engine streams and broadcasts each change. It also subscribes to client
 * connections so that a new client gets the current pair sent to it alone. Every send goes through
 * a wrapper that logs transport failures and swallows them, and all three subscriptions are held
 * in one composite disposable that Dispose tears down together.
 */
using System.Reactive.Disposables;
using LordaNia.Common.Ipc.Service;
using LordaNia.Common.Ipc.Dtos;
using LordaNia.Common.Ipc.Models;
using LordaNia.Service.Workflow;
using Microsoft.Extensions.Logging;

namespace LordaNia.Service.Ipc
{
    public sealed class CoreEventPublisher : ICoreEventPublisher, IDisposable
    {
        private readonly IServiceIpcTransport _transport;
        private readonly ICoreEngine _engine;
        private readonly ILogger<CoreEventPublisher> _logger;
        /// <summary>
        /// Holds the three subscriptions made in the constructor, so disposing it stops all change
        /// forwarding at once.
        /// </summary>
        private readonly CompositeDisposable _disposables = new();

        public CoreEventPublisher(
            IServiceIpcTransport transport,
            ICoreEngine engine,
            ILogger<CoreEventPublisher> logger)
        {
            _transport = transport;
            _engine = engine;
            _logger = logger;

            // The handler is an async lambda passed to Subscribe, so the stream does not wait for
            // the send to finish; the state is converted to its string form before sending.
            _disposables.Add(_engine.AppState.Subscribe(async state =>
            {
                _logger.LogDebug("App state changed: {State}", state);
                await SafeSendAsync(new FromCoreMessageDto.ProxyStateChanged(AppState.StateToString(state)));
            }));

            _disposables.Add(_engine.ProtectionLevel.Subscribe(async level =>
            {
                _logger.LogDebug("Protection level changed: {Level}", level);
                await SafeSendAsync(new FromCoreMessageDto.ProtectionLevelChanged(level));
            }));

            // A newly connected client has missed earlier broadcasts, so it gets the current
            // snapshot addressed to its pipe only, and other clients are left untouched.
            _disposables.Add(_transport.ClientConnected.Subscribe(async pipeName =>
            {
                _logger.LogInformation("Client {Client} connected; replaying state", pipeName);
                await ReplayCurrentStateAsync(pipeName);
            }));
        }

        /// <summary>
        /// Broadcasts the current snapshot, state first and then level; each send logs its own
        /// failure instead of throwing.
        /// </summary>
        public async Task ReplayCurrentStateAsync()
        {
            await SafeSendAsync(new FromCoreMessageDto.ProxyStateChanged(AppState.StateToString(_engine.CurrentAppState)));
            await SafeSendAsync(new FromCoreMessageDto.ProtectionLevelChanged(_engine.CurrentProtectionLevel));
        }

        // Re-pushes the CURRENT snapshot to one client only.
        public async Task ReplayCurrentStateAsync(string pipeName)
        {
            await SafeSendToAsync(pipeName, new FromCoreMessageDto.ProxyStateChanged(AppState.StateToString(_engine.CurrentAppState)));
            await SafeSendToAsync(pipeName, new FromCoreMessageDto.ProtectionLevelChanged(_engine.CurrentProtectionLevel));
        }

        public void Dispose() => _disposables.Dispose();

        /// <summary>
        /// Catching every exception here keeps a failed send from escaping into the subscription
        /// callbacks; only the message type name is logged.
        /// </summary>
        private async Task SafeSendAsync(FromCoreMessageDto message)
        {
            try
            {
                await _transport.SendAsync(message);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to send {Message}", message.GetType().Name);
            }
        }

        private async Task SafeSendToAsync(string pipeName, FromCoreMessageDto message)
        {
            try
            {
                await _transport.SendToAsync(pipeName, message);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to send {Message} to client {Client}", message.GetType().Name, pipeName);
            }
        }
    }
}
