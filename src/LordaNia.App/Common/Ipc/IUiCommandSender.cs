using System.Threading;
using System.Threading.Tasks;
using LordaNia.Common.Ipc.Models;

namespace LordaNia.App.Common.Ipc;

/// <summary>
/// Commands sent from the UI to the core. Only the domain lookup and statistics calls return data
/// and accept a cancellation token. The rest return a plain Task and give no result to the caller.
/// </summary>
public interface IUiCommandSender
{
    /// <summary>
    /// Sends a command to the core to start the proxy.
    /// </summary>
    Task StartProxyAsync(bool isAutomatic = false);

    /// <summary>
    /// Sends a command to the core to stop the proxy.
    /// </summary>
    Task StopProxyAsync();

    /// <summary>
    /// Sends a command to the core to kill the proxy.
    /// </summary>
    Task KillProxyAsync();

    /// <summary>
    /// Sends the EULA agreement status to the core.
    /// </summary>
    Task SetEulaAgreedAsync(bool agreed);

    /// <summary>
    /// Change the active protection level.
    /// </summary>
    Task ChangeProtectionLevelAsync(ProtectionLevel level);

    /// <summary>
    /// Asks the core to resynchronize the UI.
    /// </summary>
    Task ResyncUiAsync();

    /// <summary>
    /// Triggers an app version check.
    /// </summary>
    Task CheckAppVersionAsync();

    /// <summary>
    /// Performs a domain lookup for the given URL and returns the result.
    /// </summary>
    Task<DomainLookupResult> PerformDomainLookupAsync(string url, CancellationToken ct = default);

    /// <summary>
    /// Requests a statistics snapshot for the given page and page size.
    /// </summary>
    Task<StatisticsSnapshot> GetStatisticsAsync(int page, int pageSize, CancellationToken ct = default);
}
