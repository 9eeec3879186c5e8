/*
 * Shows the home screen's proxy connection status and protection level by combining streams from
 * the core event source with a locally forced "pending" status. Toggling reads the current app
 * state, shows an optimistic Connecting or Disconnecting status, and sends a start or stop
 * command. That status is then cleared when the next app state arrives or after 30 seconds, or at
 * once with an error raised if the command fails. Both commands use interlocked flags, so a call
 * made while another is running returns without doing anything.
 */
using LordaNia.App.Common.Ipc;
using LordaNia.Common.Ipc.Models;
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;

namespace LordaNia.App.Features.Home
{
    public sealed class HomeViewModel
    {
        private static readonly TimeSpan HandBackTimeout = TimeSpan.FromSeconds(30);

        private readonly IUiCommandSender _commands;
        private readonly ICoreEventStream _events;

        /// <summary>
        /// Each flag is 0 when idle and 1 while its command runs, and is claimed with
        /// CompareExchange, so a second click during the awaits is dropped.
        /// </summary>
        private int _changeInFlight;
        private int _toggleInFlight;

        public IObservable<HomeConnectionStatus> ConnectionStatus { get; }
        public IObservable<bool> IsServiceReachable { get; }
        public IObservable<ProtectionLevel> ProtectionLevel { get; }

        /// <summary>
        /// Null means no override; a non-null value takes priority over both reachability and the
        /// mapped app state in ConnectionStatus.
        /// </summary>
        private readonly BehaviorSubject<HomeConnectionStatus?> _pendingStatus = new(null);

        public HomeViewModel(IUiCommandSender commands, ICoreEventStream events)
        {
            _commands = commands;
            _events = events;

            IsServiceReachable = _events.IsConnected.DistinctUntilChanged();

            // CombineLatest emits only after all three sources have a value, so StartWith(true)
            // lets status show before IsConnected reports; the BehaviorSubject supplies its null
            // at once.
            ConnectionStatus = IsServiceReachable.StartWith(true).DistinctUntilChanged().CombineLatest(
                _events.AppState.Select(MapStatus), _pendingStatus,
                (reachable, status, pending) =>
                    pending is { } forced ? forced :
                    reachable ? status : HomeConnectionStatus.ServiceUnreachable
                )
                .DistinctUntilChanged();

            ProtectionLevel = _events.ProtectionLevel.DistinctUntilChanged();
        }

        public async Task ToggleProtectionAsync()
        {
            if (Interlocked.CompareExchange(ref _toggleInFlight, 1, 0) != 0) return;

            try
            {
                AppState state = await _events.AppState.FirstAsync();
                bool turningOff = IsActive(state);
                HomeConnectionStatus optimistic = turningOff
                    ? HomeConnectionStatus.Disconnecting
                    : HomeConnectionStatus.Connecting;
                _pendingStatus.OnNext(optimistic);

                try
                {
                    if (turningOff)
                        await _commands.StopProxyAsync();
                    else
                        await _commands.StartProxyAsync();

                    // Not awaited, so the toggle returns and frees its flag while the hand-back
                    // waits in the background.
                    _ = HandBackToServiceAsync(optimistic);
                }
                catch
                {
                    ClearPending(optimistic);
                    _events.RaiseError(turningOff ? MessageKeys.ErrorProxyStop : MessageKeys.ErrorProxyStart);
                }
            }
            finally
            {
                Interlocked.Exchange(ref _toggleInFlight, 0);
            }
        }

        private async Task HandBackToServiceAsync(HomeConnectionStatus optimistic)
        {
            try
            {
                // Skip(1) ignores the first app state this subscription receives and waits for the
                // one after it; a timeout is swallowed, and the finally clears the pending status
                // either way.
                await _events.AppState.Skip(1).Take(1).Timeout(HandBackTimeout).ToTask();
            }
            catch (TimeoutException) { }
            finally
            {
                ClearPending(optimistic);
            }
        }

        private void ClearPending(HomeConnectionStatus optimistic)
        {
            // Clears only if the pending value still equals this toggle's value, so an older
            // hand-back does not wipe a status set by a newer toggle.
            if (_pendingStatus.Value == optimistic)
                _pendingStatus.OnNext(null);
        }

        public async Task ChangeProtectionLevelAsync(ProtectionLevel level)
        {
            if (Interlocked.CompareExchange(ref _changeInFlight, 1, 0) != 0) return;

            try
            {
                ProtectionLevel current = await _events.ProtectionLevel.FirstAsync();
                // Requesting the level already in effect sends no command.
                if (level == current) return;

                await _commands.ChangeProtectionLevelAsync(level);
            }
            catch
            {
                _events.RaiseError(MessageKeys.ErrorCommandProcessing);
            }
            finally
            {
                Interlocked.Exchange(ref _changeInFlight, 0);
            }
        }

        /// <summary>
        /// Connecting counts as active, so toggling while a connection is in progress sends stop.
        /// </summary>
        private static bool IsActive(AppState state) =>
            state is AppState.ProtectedByApp or AppState.Connecting;

        /// <summary>
        /// The specific NotProtectedDueToError cases must stay above the base case, or they would
        /// all fall into it; any other error maps to ServiceFilesMissing.
        /// </summary>
        private static HomeConnectionStatus MapStatus(AppState state) => state switch
        {
            AppState.ProtectedByApp => HomeConnectionStatus.Connected,
            AppState.Connecting => HomeConnectionStatus.Connecting,
            AppState.Disconnecting => HomeConnectionStatus.Disconnecting,
            AppState.NotProtectedDueToError.MissingServiceFiles => HomeConnectionStatus.ServiceFilesMissing,
            AppState.NotProtectedDueToError.CoreServiceNotRunning => HomeConnectionStatus.CoreServiceStopped,
            AppState.NotProtectedDueToError.NotRunningAsAdmin => HomeConnectionStatus.NotRunningAsAdmin,
            AppState.NotProtectedDueToError => HomeConnectionStatus.ServiceFilesMissing,
            _ => HomeConnectionStatus.NotConnected
        };
    }
}
