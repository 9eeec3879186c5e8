namespace Soltenor.Core.Platform.Native;

/// <summary>
/// Contract for flushing the Windows DNS client cache.
/// </summary>
public interface IDnsCacheFlusher
{
    /// <summary>
    /// Flushes the Windows DNS resolver cache.
    /// </summary>
    void Flush();
}
