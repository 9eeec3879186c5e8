/*
 * Describes what the UI can observe from the core: app state, protection level, connection,
 * success and error message keys, stats changes, version info and blocked domains. IsConnectedNow
 * gives a synchronous connection snapshot, and RaiseError and RaiseSuccess take message keys from
 * callers.
 */
using System;
using System.Reactive;
using LordaNia.Common.Ipc.Models;

namespace LordaNia.App.Common.Ipc;

public interface ICoreEventStream
{
    bool IsConnectedNow { get; }

    IObservable<AppState> AppState { get; }

    IObservable<ProtectionLevel> ProtectionLevel { get; }

    IObservable<bool> IsConnected { get; }

    IObservable<string> SuccessMessageKey { get; }
    IObservable<string> ErrorMessageKey { get; }

    void RaiseError(string errorKey);
    void RaiseSuccess(string successKey);

    IObservable<Unit> StatsChanged { get; }
    IObservable<AppVersionInfo> AppVersion { get; }

    IObservable<string> DomainBlocked { get; }
}
