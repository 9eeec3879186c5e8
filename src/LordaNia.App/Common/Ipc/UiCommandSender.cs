/*
 * Sends commands from the UI to the Core over the IPC transport and pairs each request that
 * expects an answer with the reply carrying the same Id. The constructor sets up two subscriptions
 * on the transport's incoming stream, and their handlers complete the pending entries. The request
 * methods add an entry before sending and remove it on any failure. Each entry is removed by
 * whichever of response, cancellation or failure reaches TryRemove first, or cleared on disposal;
 * the later paths then find nothing to do.
 */
using System.Collections.Concurrent;
using System.Reactive.Linq;
using LordaNia.Common.Ipc.Client;
using LordaNia.Common.Ipc.Dtos;
using LordaNia.Common.Ipc.Models;

namespace LordaNia.App.Common.Ipc;

/// <summary>
/// Client-side implementation of <see cref="IUiCommandSender"/>. Fire-and-forget
/// commands go straight through <see cref="IClientIpcTransport.SendAsync"/>;
/// request/response commands (domain lookup, statistics) park a
/// <see cref="TaskCompletionSource{TResult}"/> under the command's Id until
/// the Core's correlated response arrives, the request times out or is
/// cancelled, or the sender is disposed.
/// </summary>
public sealed class UiCommandSender : IUiCommandSender, IDisposable
{
    /// <summary>
    /// Used by statistics requests as well as lookups.
    /// </summary>
    private static readonly TimeSpan LookupTimeout = TimeSpan.FromSeconds(10);

    private readonly IClientIpcTransport _transport;
    private readonly IDisposable _lookupSubscription;
    private readonly IDisposable _statsSubscription;
    private readonly ConcurrentDictionary<string, TaskCompletionSource<DomainLookupResult>> _pendingLookups = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<StatisticsSnapshot>> _pendingStats = new();

    public UiCommandSender(IClientIpcTransport transport)
    {
        _transport = transport;
        _lookupSubscription = _transport.IncomingMessages
            .OfType<FromCoreMessageDto.DomainLookupResponse>()
            .Subscribe(OnDomainLookupResponse);
        _statsSubscription = _transport.IncomingMessages
            .OfType<FromCoreMessageDto.StatisticsResponse>()
            .Subscribe(OnStatisticsResponse);
    }

    public Task StartProxyAsync(bool isAutomatic = false)
        => _transport.SendAsync(new ToCoreMessageDto.StartProxy(isAutomatic));

    public Task StopProxyAsync()
        => _transport.SendAsync(new ToCoreMessageDto.StopProxy());

    public Task KillProxyAsync()
        => _transport.SendAsync(new ToCoreMessageDto.KillProxy());

    public Task SetEulaAgreedAsync(bool agreed)
        => _transport.SendAsync(new ToCoreMessageDto.SetEulaAgreed(agreed));

    public Task ChangeProtectionLevelAsync(ProtectionLevel level)
        => _transport.SendAsync(new ToCoreMessageDto.ChangeProtectionLevel(level));

    public Task ResyncUiAsync()
        => _transport.SendAsync(new ToCoreMessageDto.ResyncUi());

    public Task CheckAppVersionAsync()
        => _transport.SendAsync(new ToCoreMessageDto.CheckAppVersion());

    public async Task<DomainLookupResult> PerformDomainLookupAsync(string url, CancellationToken ct = default)
    {
        var command = new ToCoreMessageDto.PerformDomainLookup(url);
        // Continuations run asynchronously, so completing the source inside a subscription
        // callback does not run the awaiting caller on that callback's thread.
        var tcs = new TaskCompletionSource<DomainLookupResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!_pendingLookups.TryAdd(command.Id, tcs))
            throw new InvalidOperationException($"Duplicate lookup correlation Id {command.Id}");

        // Cancelling removes the entry and cancels its task; the registration is disposed when the
        // method returns, so a later cancel has no effect.
        using var linkedRegistration = ct.Register(() =>
        {
            if (_pendingLookups.TryRemove(command.Id, out var pending))
                pending.TrySetCanceled(ct);
        });
        try
        {
            await _transport.SendAsync(command).ConfigureAwait(false);
            // WaitAsync throws TimeoutException after 10 seconds or OperationCanceledException
            // when ct fires, but the source itself stays pending, which is why the catch removes
            // it.
            return await tcs.Task.WaitAsync(LookupTimeout, ct).ConfigureAwait(false);
        }
        catch
        {
            // Runs for send failures, timeouts, cancellation and failed responses; in the last
            // case the entry is already gone and TryRemove does nothing.
            _pendingLookups.TryRemove(command.Id, out _);
            throw;
        }
    }

    public async Task<StatisticsSnapshot> GetStatisticsAsync(int page, int pageSize, CancellationToken ct = default)
    {
        var command = new ToCoreMessageDto.GetStatistics(page, pageSize);
        var tcs = new TaskCompletionSource<StatisticsSnapshot>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!_pendingStats.TryAdd(command.Id, tcs))
            throw new InvalidOperationException($"Duplicate statistics correlation Id {command.Id}");

        using var linkedRegistration = ct.Register(() =>
        {
            if (_pendingStats.TryRemove(command.Id, out var pending))
                pending.TrySetCanceled(ct);
        });
        try
        {
            await _transport.SendAsync(command).ConfigureAwait(false);
            // Same wait rules as the lookup: a 10-second timeout and cancellation through ct.
            return await tcs.Task.WaitAsync(LookupTimeout, ct).ConfigureAwait(false);
        }
        catch
        {
            _pendingStats.TryRemove(command.Id, out _);
            throw;
        }
    }

    public void Dispose()
    {
        _lookupSubscription.Dispose();
        _statsSubscription.Dispose();
        // Subscriptions are disposed first so no handler completes entries while they are being
        // cancelled; waiting callers then see cancellation.
        foreach (var kvp in _pendingLookups)
            kvp.Value.TrySetCanceled();
        _pendingLookups.Clear();
        foreach (var kvp in _pendingStats)
            kvp.Value.TrySetCanceled();
        _pendingStats.Clear();
    }

    private void OnDomainLookupResponse(FromCoreMessageDto.DomainLookupResponse response)
    {
        // Responses with no matching entry, for instance after a timeout or cancellation, are
        // dropped.
        if (!_pendingLookups.TryRemove(response.RequestId, out var pending))
            return;

        // A null Result is treated as failure, and the caller gets an InvalidOperationException.
        if (response.Result is null)
            pending.TrySetException(new InvalidOperationException("Domain lookup failed."));
        else
            pending.TrySetResult(response.Result);
    }

    private void OnStatisticsResponse(FromCoreMessageDto.StatisticsResponse response)
    {
        // Unlike the lookup handler, the snapshot is passed through without a null check.
        if (_pendingStats.TryRemove(response.RequestId, out var pending))
            pending.TrySetResult(response.Snapshot);
    }
}
