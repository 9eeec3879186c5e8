using LordaNia.Common.Ipc.Models;

namespace LordaNia.Service.Workflow;

/// <summary>Decides which DoH resolver is active for a given protection level.</summary>
public interface IDohResolverSelector
{
    /// <summary>
    /// Takes the level as an argument instead of reading it from storage.
    /// </summary>
    void Apply(ProtectionLevel level);
}
