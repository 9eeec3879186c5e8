/*
 * Configures a native controller for the filter driver and resolver at construction, then forwards
 * each call to it. Start, LoadResolver, InitResolver, ReloadResolver and ApplyRules go through
 * Call, which folds a false result or an exception into a single false. Stop, UnloadResolver,
 * ClearRules, SetBypassAllMode, Heartbeat, Dispose and the status reads call the controller
 * directly and let its exceptions pass. Rule changes run under one lock, so an update and a clear
 * never overlap.
 */
using DnsFirewall.DriverBridge.Interop;
using Microsoft.Extensions.Logging;
using Soltenor.Core.Rules.Models;

namespace Soltenor.Core.ResolverHost.Engine;

/// <summary>
/// Managed wrapper over the native <see cref="DnsFilterController"/>: the kernel filter
/// driver plus the in-process DNSCrypt resolver. Native failures are logged here and
/// reported to <see cref="DnsFirewallEngine"/> as <c>false</c>.
/// </summary>
public sealed class DnsFilterBridge : IDnsFilterBridge
{
    private readonly ILogger<DnsFilterBridge> _logger;
    private readonly DnsFilterController _controller = new();
    /// <summary>
    /// Guards only ApplyRules and ClearRules; no other controller call takes this lock.
    /// </summary>
    private readonly object _ruleLock = new();

    public DnsFilterBridge(
        ILogger<DnsFilterBridge> logger,
        string baseLogDirectory,
        string driverServiceName,
        string driverDevicePath)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // The driver service name, device path and log directory are all set on the controller
        // before any other call can reach it.
        _controller.SetDriverServiceName(driverServiceName);
        _controller.SetDriverDevicePath(driverDevicePath);
        _controller.SetLogDirectory(baseLogDirectory);
    }

    public bool IsRunning => _controller.IsRunning();

    public bool IsDriverInstalled => _controller.IsDriverInstalled();

    public bool IsResolverReady() => _controller.IsResolverReady();

    public string GetResolverVersion() => _controller.GetResolverVersion();

    public bool Start() => Call("Start", _controller.Start);

    public void Stop() => _controller.Stop();

    public bool LoadResolver(string dllDir) => Call("LoadResolver", () => _controller.LoadResolver(dllDir));

    public bool InitResolver(string tomlPath, string logDir) =>
        Call("InitResolver", () => _controller.InitResolver(tomlPath, logDir));

    public bool ReloadResolver(string tomlPath) => Call("ReloadResolver", () => _controller.ReloadResolver(tomlPath));

    public void UnloadResolver() => _controller.UnloadResolver();

    public ResolverHealth GetResolverHealth()
    {
        // The stats object is disposed as soon as its counters are copied into a ResolverHealth.
        using var stats = _controller.GetStats();
        return new ResolverHealth(stats.ResolveAttempts, stats.ResolveFailures, stats.ConsecutiveResolveFailures);
    }

    public bool ApplyRules(IReadOnlyList<Rule> rules)
    {
        ArgumentNullException.ThrowIfNull(rules);
        lock (_ruleLock)
        {
            return Call("ApplyRules", () =>
            {
                // An update opens with BeginRuleUpdate and is committed only after every rule is
                // accepted. On the first rejected rule the method returns false without calling
                // CommitRuleUpdate.
                _controller.BeginRuleUpdate();
                foreach (var rule in rules)
                {
                    // Match and Action are passed as ints, and a null Via or Source becomes an
                    // empty string.
                    if (!_controller.AddRule(rule.Pattern, (int)rule.Match, (int)rule.Action, rule.Via ?? "", rule.Source ?? ""))
                    {
                        _logger.LogError("AddRule rejected {Pattern} ({Match}, {Action}).", rule.Pattern, rule.Match, rule.Action);
                        return false;
                    }
                }
                if (!_controller.CommitRuleUpdate()) return false;
                // The count is read from the controller after the commit, while the listed
                // patterns come from the managed input.
                _logger.LogInformation("Rule set committed: {Count} rule(s) [{Patterns}].",
                    _controller.GetRuleCount(), string.Join(", ", rules.Select(r => r.Pattern)));
                return true;
            });
        }
    }

    public void ClearRules()
    {
        lock (_ruleLock) _controller.ClearRules();
    }

    public void SetBypassAllMode(bool enabled) => _controller.SetBypassAllMode(enabled);

    public bool IsEngineActive()
    {
        using var stats = _controller.GetStats();
        return stats.EngineActive;
    }

    public void Heartbeat() => _controller.Heartbeat();

    public void Dispose() => _controller.Dispose();

    private bool Call(string operation, Func<bool> nativeCall)
    {
        try
        {
            // A false return is logged without an exception and an exception is logged with it;
            // both end as false below.
            if (nativeCall()) return true;
            _logger.LogError("{Operation} failed in the driver bridge.", operation);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Operation} threw in the driver bridge.", operation);
        }
        return false;
    }
}
