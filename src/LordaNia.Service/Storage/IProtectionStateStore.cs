namespace LordaNia.Service.Storage;

/// <summary>
/// Reads/writes whether the user wants protection enabled.
/// </summary>
public interface IProtectionStateStore
{
    /// <summary>
    /// This is the user's choice; the running state is exposed separately through
    /// ICoreEngine.AppState.
    /// </summary>
    bool IsEnabled();
    void SetEnabled(bool enabled);
}
