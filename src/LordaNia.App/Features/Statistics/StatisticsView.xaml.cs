/*
 * Shows paged statistics of blocked domains with scanned and blocked totals, and rebuilds one card
 * per row whenever the view model reports a change. View model events are hooked on Loaded and
 * unhooked on Unloaded, and calls that arrive off the UI thread are queued onto the dispatcher.
 * Cards send copy requests to the clipboard with a success event, and review requests to a mailto
 * link built from the contact address. Page buttons call the view model's paging methods, whose
 * Changed event then triggers a full re-render.
 */
using LordaNia.App.Common;
using LordaNia.App.Common.Environment;
using LordaNia.App.Common.Ipc;
using LordaNia.App.Common.Layout;
using LordaNia.Common.Ipc.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Globalization;

namespace LordaNia.App.Features.Statistics;

public sealed partial class StatisticsView : UserControl
{
    private readonly StatisticsViewModel _viewModel;
    private readonly IAppEnvUseCase _env;
    private readonly ICoreEventStream _events;

    public StatisticsView(StatisticsViewModel viewModel, IAppEnvUseCase env, ICoreEventStream events)
    {
        _viewModel = viewModel;
        _env = env;
        _events = events;

        InitializeComponent();

        SizeChanged += (_, e) => ApplyLayout(e.NewSize.Width);
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;

        // Width 0 gives padding before the first SizeChanged arrives, and OnLoaded reapplies it
        // with the real width.
        ApplyLayout(0);
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        ApplyLayout(ActualWidth);
        // Handlers are added on every Loaded and removed on Unloaded, so a view that is loaded
        // again does not get duplicate handlers.
        _viewModel.Changed += OnViewModelChanged;
        _viewModel.CountersChanged += OnCountersChanged;
        // Render runs before the await because IsLoading starts true, so the loading ring shows
        // while the request is pending.
        Render();
        await _viewModel.LoadAsync();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _viewModel.Changed -= OnViewModelChanged;
        _viewModel.CountersChanged -= OnCountersChanged;
    }

    private void OnViewModelChanged()
    {
        // Events can come from the stats subscription off the UI thread, and controls may only be
        // touched on the dispatcher thread.
        if (DispatcherQueue.HasThreadAccess)
            Render();
        else
            DispatcherQueue.TryEnqueue(Render);
    }

    private void OnCountersChanged()
    {
        if (DispatcherQueue.HasThreadAccess)
            RenderCounters();
        else
            DispatcherQueue.TryEnqueue(RenderCounters);
    }

    /// <summary>
    /// Runs alone on a counters-only refresh, so totals update without rebuilding the block cards.
    /// </summary>
    private void RenderCounters()
    {
        ScannedCountText.Text = _viewModel.ScannedTotal.ToString("N0", CultureInfo.CurrentCulture);
        BlockedCountText.Text = _viewModel.BlockedTotal.ToString("N0", CultureInfo.CurrentCulture);
    }

    private void Render()
    {
        RenderCounters();

        LoadingRing.IsActive = _viewModel.IsLoading;
        LoadingRing.Visibility = _viewModel.IsLoading ? Visibility.Visible : Visibility.Collapsed;
        EmptyState.Visibility = _viewModel.IsEmpty ? Visibility.Visible : Visibility.Collapsed;

        // Old cards are dropped with their handlers, and new cards are built from the current page
        // only.
        BlocksPanel.Children.Clear();
        foreach (var block in _viewModel.Blocks)
        {
            var card = new BlockEntryCard
            {
                Domain = block.Domain,
                Category = block.Category,
                BlockTime = block.LastBlockedText,
                BlockCount = block.Count,
                AllBlockTimes = new List<string>(block.AllTimes),
            };
            card.CopyRequested += OnCopyRequested;
            card.SubmitForReviewRequested += OnSubmitForReviewRequested;
            BlocksPanel.Children.Add(card);
        }

        // The bar is hidden when there is only one page, but the page text and button states are
        // still set.
        var showPagination = _viewModel.TotalPages > 1;
        PaginationBar.Visibility = showPagination ? Visibility.Visible : Visibility.Collapsed;
        PageText.Text = string.Format(
            Loc.Get("STATISTICS_PAGE_FORMAT"),
            _viewModel.Page,
            _viewModel.TotalPages);
        PrevPageButton.IsEnabled = _viewModel.CanPrev;
        NextPageButton.IsEnabled = _viewModel.CanNext;
    }

    private void OnCopyRequested(object? sender, string domain)
    {
        var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
        package.SetText(domain);
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
        _events.RaiseSuccess(MessageKeys.SuccessDomainCopied);
    }

    private async void OnSubmitForReviewRequested(object? sender, string domain)
    {
        // Escaping keeps spaces, ampersands or other reserved characters in the subject and body
        // from breaking the mailto query.
        var subject = Uri.EscapeDataString(Loc.Get("STATISTICS_REVIEW_EMAIL_SUBJECT"));
        var body = Uri.EscapeDataString(string.Format(Loc.Get("STATISTICS_REVIEW_EMAIL_BODY"), domain));
        var mailtoUri = new Uri($"mailto:{_env.ContactEmail}?subject={subject}&body={body}");

        await Windows.System.Launcher.LaunchUriAsync(mailtoUri);
    }

    private async void OnPrevPageClicked(object sender, RoutedEventArgs e)
    {
        await _viewModel.PrevPageAsync();
    }

    private async void OnNextPageClicked(object sender, RoutedEventArgs e)
    {
        await _viewModel.NextPageAsync();
    }

    private void ApplyLayout(double width)
    {
        // Padding comes from width breakpoints, so it is recomputed on every size change.
        RootGrid.Padding = LayoutBreakpoints.ContentPadding(width);
    }
}
