using LordaNia.Common.Ipc.Models;

namespace LordaNia.Service.Storage;

/// <summary>Reads/writes the current <see cref="ProtectionLevel"/>.</summary>
public interface IProtectionLevelStore
{
    /// <summary>
    /// Get declares no nullable result, so implementations must return a level even before any Set.
    /// </summary>
    ProtectionLevel Get();
    void Set(ProtectionLevel level);
}
