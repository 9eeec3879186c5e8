namespace LordaNia.Service.Ipc;

/// <summary>Terminates the UI -> service command stream for as long as it lives.</summary>
public interface IUiCommandHandler : IDisposable
{
}
