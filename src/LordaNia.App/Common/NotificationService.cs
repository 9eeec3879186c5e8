/*
 * Shows a system toast for each domain-blocked event on the core event stream, unless
 * notifications are turned off, and routes a click on that toast back to the UI. Nothing is shown
 * until Initialize runs: it attaches the click handler to the default notification manager,
 * registers the manager, then subscribes to blocked-domain events. The open-blocks callback is
 * queued on the dispatcher rather than run from the click handler. Dispose ends the subscription
 * and unregisters the manager.
 */
using Microsoft.UI.Dispatching;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using LordaNia.App.Common.Ipc;

namespace LordaNia.App.Common
{
    public sealed class NotificationService : IDisposable
    {
        private const string ActionKey = "action";
        private const string OpenBlocksAction = "open-blocks";

        private readonly ICoreEventStream _events;
        private readonly NotificationsEnabledStore _enabled;
        private readonly DispatcherQueue _dispatcher;
        private readonly Action _openBlocks;

        private AppNotificationManager? _manager;
        private IDisposable? _subscription;

        public NotificationService(ICoreEventStream events, NotificationsEnabledStore enabled, DispatcherQueue dispatcher, Action openBlocks)
        {
            _events = events;
            _enabled = enabled;
            _dispatcher = dispatcher;
            _openBlocks = openBlocks;
        }

        public void Initialize()
        {
            _manager = AppNotificationManager.Default;
            _manager.NotificationInvoked += OnNotificationInvoked;
            _manager.Register();

            _subscription = _events.DomainBlocked.Subscribe(OnDomainBlocked);
        }

        private void OnDomainBlocked(string domain)
        {
            // The setting is read on every event, so turning notifications off or on takes effect
            // without resubscribing.
            if (!_enabled.IsEnabled)
                return;

            try
            {
                var notification = new AppNotificationBuilder()
                    .AddText("Domain blocked")
                    .AddText(domain)
                    .AddArgument(ActionKey, OpenBlocksAction)
                    .BuildNotification();

                _manager?.Show(notification);
            }
            catch (Exception)
            {
            }
        }

        private void OnNotificationInvoked(AppNotificationManager sender, AppNotificationActivatedEventArgs args)
        {
            // Clicks without this key, or with another action value, are ignored.
            if (args.Arguments.TryGetValue(ActionKey, out var action) && action == OpenBlocksAction)
            {
                _dispatcher.TryEnqueue(() => _openBlocks());
            }
        }

        public void Dispose()
        {
            _subscription?.Dispose();
            try
            {
                _manager?.Unregister();
            }
            catch (Exception)
            {
            }
        }
    }
}
