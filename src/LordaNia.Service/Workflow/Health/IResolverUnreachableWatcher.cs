using System.Reactive;

namespace LordaNia.Service.Workflow.Health;

/// <summary>
/// Emits when loss of DoH resolver connectivity is detected.
/// </summary>
public interface IResolverUnreachableWatcher : IDisposable
{
    /// <summary>
    /// Unit carries no data; each emission only signals that resolver connectivity was lost.
    /// </summary>
    IObservable<Unit> Detected { get; }
}
