/*
 * Declares the core engine contract: observable and current app state and protection level, EULA
 * consent, starting, stopping and killing protection, suspending and resuming around a hard
 * update, level changes and domain lookups.
 */
using LordaNia.Common.Ipc.Models;

namespace LordaNia.Service.Workflow;

/// <summary>
/// Behaviour surface of the LordaNia service core: protection-state
/// transitions, proxy reconfiguration, EULA acceptance, and domain lookups.
/// </summary>
public interface ICoreEngine
{
    IObservable<AppState> AppState { get; }
    IObservable<ProtectionLevel> ProtectionLevel { get; }

    AppState CurrentAppState { get; }
    ProtectionLevel CurrentProtectionLevel { get; }
    bool HasAgreedToEula { get; }

    /// <summary>
    /// The returned flag reports whether protection started; UiCommandHandler acknowledges a manual
    /// start only when it is true.
    /// </summary>
    Task<bool> StartProtectionAsync(CancellationToken ct);
    Task StopProtectionAsync(CancellationToken ct);
    Task KillProtectionAsync(CancellationToken ct);
    Task SuspendForHardUpdateAsync(CancellationToken ct);
    Task ResumeAfterHardUpdateAsync(CancellationToken ct);

    Task ChangeProtectionLevelAsync(ProtectionLevel level, CancellationToken ct);
    Task<DomainLookupResult?> PerformDomainLookupAsync(string url, CancellationToken ct);

    void SetHasAgreedToEula(bool agreed);
}
