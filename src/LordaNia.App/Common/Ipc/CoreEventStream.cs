/*
 * Sorts the service's messages by kind. The constructor subscribes OnMessage to the transport's
 * incoming stream, and each recognised message is pushed into its own subject. The public
 * properties expose those subjects read-only through AsObservable. The app-version verdict also
 * replays its latest value, so a view that subscribes late still gets it. Stats changes, toasts
 * and blocked domains reach only the observers subscribed at that moment. Keys raised by views
 * through RaiseError and RaiseSuccess travel the same streams as the service's, and Dispose ends
 * only the transport subscription, leaving the subjects uncompleted.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using LordaNia.Common.Ipc.Client;
using LordaNia.Common.Ipc.Dtos;
using LordaNia.Common.Ipc.Models;

namespace LordaNia.App.Common.Ipc;

/// <summary>
/// The service's events as the views consume them. App state and protection level replay
/// their latest value to new subscribers; the app state is Unknown until the service says.
/// </summary>
public sealed class CoreEventStream : ICoreEventStream, IDisposable
{
    private readonly IClientIpcTransport _transport;
    private readonly BehaviorSubject<AppState> _appState = new(new AppState.Unknown());
    private readonly ReplaySubject<ProtectionLevel> _protectionLevel = new(1);
    /// <summary>
    /// Both toast subjects are wrapped with Subject.Synchronize because they are fed from two
    /// sides, OnMessage and the views' Raise calls, and those calls may come from different
    /// threads.
    /// </summary>
    private readonly ISubject<string> _successMessageKey = Subject.Synchronize(new Subject<string>());
    private readonly ISubject<string> _errorMessageKey = Subject.Synchronize(new Subject<string>());
    private readonly Subject<Unit> _statsChanged = new();
    /// <summary>
    /// A replay buffer of one keeps just the latest verdict for late subscribers.
    /// </summary>
    private readonly ReplaySubject<AppVersionInfo> _appVersion = new(1);
    private readonly Subject<string> _domainBlocked = new();
    private readonly IDisposable _subscription;

    public CoreEventStream(IClientIpcTransport transport)
    {
        _transport = transport;
        // The subscription starts at construction, so messages that arrive before any view
        // subscribes still update the replaying subjects.
        _subscription = _transport.IncomingMessages.Subscribe(OnMessage);
    }

    public bool IsConnectedNow => _transport.IsConnectedNow;

    public IObservable<AppState> AppState => _appState.AsObservable();

    public IObservable<ProtectionLevel> ProtectionLevel => _protectionLevel.AsObservable();

    public IObservable<bool> IsConnected => _transport.IsConnected;

    public IObservable<string> SuccessMessageKey => _successMessageKey.AsObservable();

    public IObservable<string> ErrorMessageKey => _errorMessageKey.AsObservable();

    public IObservable<Unit> StatsChanged => _statsChanged.AsObservable();

    public IObservable<AppVersionInfo> AppVersion => _appVersion.AsObservable();

    public IObservable<string> DomainBlocked => _domainBlocked.AsObservable();

    public void RaiseError(string errorKey) => _errorMessageKey.OnNext(errorKey);

    public void RaiseSuccess(string successKey) => _successMessageKey.OnNext(successKey);

    public void Dispose() => _subscription.Dispose();

    private void OnMessage(FromCoreMessageDto message)
    {
        // Message kinds with no case here are dropped without any notice.
        switch (message)
        {
            case FromCoreMessageDto.ProxyStateChanged state:
                try
                {
                    _appState.OnNext(LordaNia.Common.Ipc.Models.AppState.FromString(state.ProxyState));
                }
                catch (ArgumentException)
                {
                    // A state this app version does not know; keep the last one.
                }
                break;
            case FromCoreMessageDto.ProtectionLevelChanged level:
                _protectionLevel.OnNext(level.Level);
                break;
            case FromCoreMessageDto.SuccessMessage success:
                RaiseSuccess(success.Key);
                break;
            case FromCoreMessageDto.ErrorMessage error:
                RaiseError(error.Key);
                break;
            case FromCoreMessageDto.StatsChanged:
                _statsChanged.OnNext(Unit.Default);
                break;
            // The when clause drops a version message whose state text does not parse as an
            // AppUpdateKind, so no verdict is published for it.
            case FromCoreMessageDto.AppVersionChecked version when Enum.TryParse<AppUpdateKind>(version.State, out var kind):
                _appVersion.OnNext(new AppVersionInfo(kind, version.RecommendedVersion));
                break;
            case FromCoreMessageDto.DomainBlocked blocked:
                _domainBlocked.OnNext(blocked.Domain);
                break;
        }
    }
}
