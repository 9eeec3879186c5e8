namespace LordaNia.Service.Workflow.Registration;

/// <summary>
/// Orchestrates the device lifecycle against the LordaNia API:
/// - Synchronize: performs Register on first run, or Update on subsequent runs.
/// - Deregister: removes the device server-side and clears local state.
/// </summary>
public interface IRegisterDeviceUseCase
{
    /// <summary>
    /// The default token can never be cancelled, so such calls run to completion.
    /// </summary>
    Task SynchronizeAsync(CancellationToken ct = default);
    Task DeregisterAsync(CancellationToken ct = default);
}
