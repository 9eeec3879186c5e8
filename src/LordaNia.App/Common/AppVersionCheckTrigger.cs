/*
 * Throttles app-version checks so that at most one send starts per minimum interval (ten minutes
 * unless the constructor is given another), measured on the monotonic tick counter under a lock.
 * Trigger reserves a slot and then starts the send without awaiting it. If the send throws, the
 * reservation is cleared, so the next Trigger retries at once instead of waiting out the interval.
 */
using LordaNia.App.Common.Ipc;

namespace LordaNia.App.Common
{
    public sealed class AppVersionCheckTrigger
    {
        private static readonly TimeSpan DefaultMinimumInterval = TimeSpan.FromMinutes(10);

        private readonly IUiCommandSender _commands;
        private readonly TimeSpan _minimumInterval;
        private long _lastCheckTicks;
        private bool _hasChecked;
        private readonly object _gate = new();

        public AppVersionCheckTrigger(IUiCommandSender commands, TimeSpan? minimumInterval = null)
        {
            _commands = commands ?? throw new ArgumentNullException(nameof(commands));
            _minimumInterval = minimumInterval ?? DefaultMinimumInterval;
        }

        public void Trigger()
        {
            if (!TryReserve()) return;

            _ = SendAsync();
        }

        private bool TryReserve()
        {
            lock (_gate)
            {
                var now = System.Environment.TickCount64;
                // _hasChecked lets the first call through whatever the tick count is. Example with
                // the default 600,000 ms: a check at 1,000,000 refuses a call at 1,400,000 (gap
                // 400,000) and allows one at 1,600,000.
                if (_hasChecked && now - _lastCheckTicks < (long)_minimumInterval.TotalMilliseconds)
                    return false;

                _hasChecked = true;
                _lastCheckTicks = now;
                return true;
            }
        }

        private async Task SendAsync()
        {
            try
            {
                await _commands.CheckAppVersionAsync();
            }
            catch
            {
                lock (_gate)
                {
                    _hasChecked = false;
                    _lastCheckTicks = 0;
                }
            }
        }
    }
}
