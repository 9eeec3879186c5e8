/*
 * Polls the statistics repository every 30 seconds for how many queries fell back to the bootstrap
 * resolvers in the past minute. When that count reaches 10, it emits a signal on Detected. The
 * polling loop starts on a thread-pool task in the constructor and runs until Dispose cancels it.
 */
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Soltenor.Core.Storage.Shared;
using Microsoft.Extensions.Logging;

namespace LordaNia.Service.Workflow.Health
{
    // Fires when the Core's persisted fallback counter crosses the threshold -
    // queries served by the unencrypted bootstrap resolvers, i.e. the SOLTENOR
    // upstream is unreachable.
    public sealed class ResolverUnreachableWatcher : IResolverUnreachableWatcher, IDisposable
    {
        static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);
        /// <summary>
        /// The window is twice the interval, so successive polls overlap, and one burst of
        /// fallbacks can be counted and signalled by two consecutive ticks.
        /// </summary>
        static readonly TimeSpan Window = TimeSpan.FromMinutes(1);
        const int Threshold = 10;

        private readonly Subject<Unit> _detected = new();
        private readonly PeriodicTimer _timer = new(Interval);
        private readonly CancellationTokenSource _cts = new();
        private readonly IStatisticsRepository _statistics;
        private readonly ILogger<ResolverUnreachableWatcher> _logger;
        private readonly Task _loop;
        private bool _disposed;

        public ResolverUnreachableWatcher(IStatisticsRepository statistics, ILogger<ResolverUnreachableWatcher> logger)
        {
            _statistics = statistics ?? throw new ArgumentNullException(nameof(statistics));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            CancellationToken token = _cts.Token;
            _loop = Task.Run(() => LoopAsync(token));
        }

        /// <summary>
        /// AsObservable hides the subject, so subscribers can only listen and cannot push signals
        /// themselves.
        /// </summary>
        public IObservable<Unit> Detected => _detected.AsObservable();

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            // Cancelling first makes the pending WaitForNextTickAsync end with
            // OperationCanceledException, which the loop treats as normal shutdown.
            _cts.Cancel();
            _timer.Dispose();
            _detected.Dispose();
            _cts.Dispose();
        }

        private async Task LoopAsync(CancellationToken ct)
        {
            try
            {
                while (await _timer.WaitForNextTickAsync(ct))
                {
                    try
                    {
                        // For example, 12 fallbacks recorded in the 60 seconds before this tick
                        // meet the threshold of 10 and fire a signal; 9 do not.
                        DateTime since = DateTime.Now - Window;
                        int fallbackCount = _statistics.GetBootstrapFallbackCountFrom(since);
                        if (fallbackCount >= Threshold)
                        {
                            _logger.LogWarning(
                                "Resolver served {Count} queries via unencrypted bootstrap resolvers in the last {Window}s (threshold {Threshold}) - SOLTENOR upstream unreachable.",
                                fallbackCount, Window.TotalSeconds, Threshold);
                            _detected.OnNext(Unit.Default);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors within a tick are logged and the loop keeps polling, so one
                        // failed query does not stop detection.
                        _logger.LogError(ex, "Loop iteration failed.");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // expected at shutdown
            }
        }
    }
}
