/*
 * Fetches one page of statistics, ten rows at a time, through the command sender and turns it into
 * display rows and totals. A full load replaces rows, totals and paging, then raises Changed. A
 * StatsChanged push refetches the current page but keeps only the totals and raises
 * CountersChanged, leaving the rows as they were. Failures in either path are caught, so the last
 * values stay. The stats subscription is created in the constructor and released by Dispose.
 */
using LordaNia.App.Common;
using LordaNia.App.Common.Ipc;
using LordaNia.Common.Ipc.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace LordaNia.App.Features.Statistics;

public sealed record StatBlockRow(string Domain, string Category, string LastBlockedText, int Count, IReadOnlyList<string> AllTimes);

public sealed class StatisticsViewModel : IDisposable
{
    private const int PageSize = 10;

    private readonly IUiCommandSender _commands;
    private readonly ICoreEventStream _events;
    private readonly IDisposable _statsSubscription;

    public StatisticsViewModel(IUiCommandSender commands, ICoreEventStream events)
    {
        _commands = commands;
        _events = events;
        _statsSubscription = _events.StatsChanged.Subscribe(OnStatsChanged);
    }

    public event Action? Changed;

    public event Action? CountersChanged;

    public IReadOnlyList<StatBlockRow> Blocks { get; private set; } = Array.Empty<StatBlockRow>();

    public int ScannedTotal { get; private set; }

    public int BlockedTotal { get; private set; }

    /// <summary>
    /// Becomes false only after the first load finishes, so the empty state does not flash before
    /// any data arrives.
    /// </summary>
    public bool IsLoading { get; private set; } = true;

    public bool IsEmpty => !IsLoading && Blocks.Count == 0;

    public int Page { get; private set; } = 1;

    public int TotalPages { get; private set; } = 1;

    public bool CanPrev => Page > 1;

    public bool CanNext => Page < TotalPages;

    public async Task LoadAsync(int page = 1)
    {
        try
        {
            var snapshot = await _commands.GetStatisticsAsync(page, PageSize);
            Apply(snapshot);
        }
        catch (Exception)
        {
            // IPC unavailable; keep last snapshot.
        }
        finally
        {
            // Runs even when the request fails, so the ring always stops and the view re-renders
            // with the last snapshot.
            IsLoading = false;
            RaiseChanged();
        }
    }

    public Task ReloadAsync() => LoadAsync(Page);

    /// <summary>
    /// Does nothing on the last page, so an extra click sends no request.
    /// </summary>
    public Task NextPageAsync() => CanNext ? LoadAsync(Page + 1) : Task.CompletedTask;

    public Task PrevPageAsync() => CanPrev ? LoadAsync(Page - 1) : Task.CompletedTask;

    public void Dispose()
    {
        _statsSubscription.Dispose();
    }

    private void Apply(StatisticsSnapshot snapshot)
    {
        ScannedTotal = snapshot.ScannedTotal;
        BlockedTotal = snapshot.BlockedTotal;
        // Page is taken from the snapshot rather than the requested number, so the displayed page
        // follows whatever the service returns.
        Page = snapshot.Page;
        TotalPages = snapshot.TotalPages;
        Blocks = snapshot.Blocks.Select(b => new StatBlockRow(
            b.Domain,
            CategoryLabel(b.Category),
            FormatTime(b.LastBlocked),
            b.Count,
            b.AllTimes
                .Where(t => t != b.LastBlocked)
                .OrderByDescending(t => t)
                .Select(FormatTime)
                .ToList()
        )).ToList();
    }

    private static string CategoryLabel(string? categorySlug)
    {
        // A null or empty slug falls back to a generic blocked label.
        if (string.IsNullOrEmpty(categorySlug))
            return Loc.Get("DOMAIN_CATEGORY_BLOCKED");
        return DomainCategoryDisplay.ForSlug(categorySlug);
    }

    private void OnStatsChanged(System.Reactive.Unit unit)
    {
        // Fire-and-forget is allowed here because RefreshCountersAsync catches its own exceptions.
        _ = RefreshCountersAsync();
    }

    private async Task RefreshCountersAsync()
    {
        try
        {
            var snapshot = await _commands.GetStatisticsAsync(Page, PageSize);
            ScannedTotal = snapshot.ScannedTotal;
            BlockedTotal = snapshot.BlockedTotal;
            CountersChanged?.Invoke();
        }
        catch (Exception)
        {
            // Keep last counters on refresh failure.
        }
    }

    /// <summary>
    /// With no provider given, the current culture supplies the month name and AM/PM designator.
    /// </summary>
    private static string FormatTime(DateTime dt) => dt.ToString("MMMM d, yyyy, h:mm tt");

    private void RaiseChanged() => Changed?.Invoke();
}
