/*
 * Displays one blocked-domain record as a card. Four dependency properties feed named text
 * elements, and a fifth supplies the block times listed in an expandable panel. Each change
 * callback writes its new value straight into the matching element, while the Loaded handler
 * copies every current value once, so defaults that never raised a callback still reach the
 * screen. Tapping the show-all link flips a private flag that drives the panel's visibility,
 * chevron rotation and label, and rebuilds the time rows on opening. Copy and review actions leave
 * the card as events carrying the domain string.
 */
using LordaNia.App.Common;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace LordaNia.App.Features.Statistics;

public sealed partial class BlockEntryCard : UserControl
{
    // -----------------------------------------------------------------------
    // Dependency properties
    // -----------------------------------------------------------------------

    public static readonly DependencyProperty DomainProperty =
        DependencyProperty.Register(nameof(Domain), typeof(string), typeof(BlockEntryCard),
            new PropertyMetadata(string.Empty, OnDomainChanged));

    /// <summary>
    /// A default value never raises OnCategoryChanged, so this default reaches CategoryText only
    /// through RefreshAll on Loaded.
    /// </summary>
    public static readonly DependencyProperty CategoryProperty =
        DependencyProperty.Register(nameof(Category), typeof(string), typeof(BlockEntryCard),
            new PropertyMetadata("Phishing",
        OnCategoryChanged));

    public static readonly DependencyProperty BlockTimeProperty =
        DependencyProperty.Register(nameof(BlockTime), typeof(string), typeof(BlockEntryCard),
            new PropertyMetadata(string.Empty, OnBlockTimeChanged));

    public static readonly DependencyProperty BlockCountProperty =
        DependencyProperty.Register(nameof(BlockCount), typeof(int), typeof(BlockEntryCard),
            new PropertyMetadata(0, OnBlockCountChanged));

    /// <summary>
    /// This property has no change callback, so a new list is picked up only the next time the
    /// panel is opened.
    /// </summary>
    public static readonly DependencyProperty AllBlockTimesProperty =
        DependencyProperty.Register(nameof(AllBlockTimes), typeof(System.Collections.Generic.IList<string>), typeof(BlockEntryCard),
            new PropertyMetadata(null));

    /// <summary>
    /// Starts false, so the card begins collapsed; only OnShowAllTimesTapped flips it.
    /// </summary>
    private bool _isExpanded;

    public string Domain
    {
        get => (string)GetValue(DomainProperty);
        set => SetValue(DomainProperty, value);
    }

    public string Category
    {
        get => (string)GetValue(CategoryProperty);
        set => SetValue(CategoryProperty, value);
    }

    public string BlockTime
    {
        get => (string)GetValue(BlockTimeProperty);
        set => SetValue(BlockTimeProperty, value);
    }

    public int BlockCount
    {
        get => (int)GetValue(BlockCountProperty);
        set => SetValue(BlockCountProperty, value);
    }

    public System.Collections.Generic.IList<string>? AllBlockTimes
    {
        get => (System.Collections.Generic.IList<string>?)GetValue(AllBlockTimesProperty);
        set => SetValue(AllBlockTimesProperty, value);
    }

    /// <summary>
    /// Both events pass the current Domain as their argument; with no subscriber the
    /// null-conditional invoke does nothing.
    /// </summary>
    public event EventHandler<string>? CopyRequested;
    public event EventHandler<string>? SubmitForReviewRequested;

    // -----------------------------------------------------------------------
    // Construction
    // -----------------------------------------------------------------------

    public BlockEntryCard()
    {
        InitializeComponent();
        // Callbacks fire only on changes, so properties left at their defaults would otherwise
        // never be shown; this pass pushes every current value into the text elements once the
        // card is loaded.
        Loaded += (_, _) => RefreshAll();
    }

    // -----------------------------------------------------------------------
    // Interaction handlers
    // -----------------------------------------------------------------------

    private void OnCopyTapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
    {
        CopyRequested?.Invoke(this, Domain);
    }

    private void OnSubmitForReviewClicked(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        SubmitForReviewRequested?.Invoke(this, Domain);
    }

    private void OnShowAllTimesTapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
    {
        _isExpanded = !_isExpanded;
        ApplyExpandedState();
    }

    // -----------------------------------------------------------------------
    // Private helpers
    // -----------------------------------------------------------------------

    private void ApplyExpandedState()
    {
        ExtraTimesPanel.Visibility = _isExpanded ? Visibility.Visible : Visibility.Collapsed;
        // Rotating by 180 degrees turns the chevron the other way while expanded.
        ShowAllTimesChevronRotate.Angle = _isExpanded ? 180 : 0;
        ShowAllTimesText.Text = _isExpanded ? $"{LordaNia.App.Common.Loc.Get("BLOCK_ENTRY_HIDE_BLOCK_TIMES")}" : $"{LordaNia.App.Common.Loc.Get("BLOCK_ENTRY_SHOW_ALL_BLOCK_TIMES_LABEL")}";

        // Rows are built only when opening; collapsing just hides the panel and leaves the old
        // rows in it until the next open.
        if (_isExpanded)
            PopulateExtraTimes();
    }

    private void PopulateExtraTimes()
    {
        // Clearing first keeps repeated open and close cycles from stacking duplicate rows.
        ExtraTimesPanel.Children.Clear();
        // Only a null list falls back to the generated times; an empty list yields no rows at all.
        var times = AllBlockTimes ?? DefaultExtraTimes();
        foreach (string t in times)
        {
            // Each row pairs a localized label with one time string, both in the app's display
            // font and secondary brush.
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            row.Children.Add(new TextBlock
            {
                Text = LordaNia.App.Common.Loc.Get("BLOCK_ENTRY_BLOCK_TIME_LABEL"),
                FontSize = 12,
                LineHeight = 18,
                FontFamily = (FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["DisplayFontFamily"],
                Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextSecondaryBrush"]
            });
            row.Children.Add(new TextBlock
            {
                Text = t,
                FontSize = 12,
                LineHeight = 18,
                FontFamily = (FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["DisplayFontFamily"],
                Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextSecondaryBrush"]
            });
            ExtraTimesPanel.Children.Add(row);
        }
    }

    private System.Collections.Generic.IList<string> DefaultExtraTimes()
    {
        // Any count of zero or below falls back to four rows.
        int count = BlockCount > 0 ? BlockCount : 4;
        var all = new System.Collections.Generic.List<string>(count)
        {
            "March 18, 2026, 4:22 PM",
            "March 17, 2026, 9:11 AM",
            "March 15, 2026, 11:48 PM",
            "March 12, 2026, 7:03 PM",
            "March 10, 2026, 2:17 AM",
            "March 7, 2026, 6:52 PM",
        };
        // GetRange caps the result at the six fixed entries: BlockCount 2 gives the first two, 0
        // gives four, 10 gives all six.
        return all.GetRange(0, Math.Min(count, all.Count));
    }

    // -----------------------------------------------------------------------
    // Dependency property changed callbacks
    // -----------------------------------------------------------------------

    private static void OnDomainChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // The type check skips any other object; a null or non-string new value shows as empty
        // text.
        if (d is BlockEntryCard card)
            card.DomainText.Text = e.NewValue as string ?? string.Empty;
    }

    private static void OnCategoryChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is BlockEntryCard card)
            card.CategoryText.Text = e.NewValue as string ?? string.Empty;
    }

    private static void OnBlockTimeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is BlockEntryCard card)
            card.BlockTimeText.Text = e.NewValue as string ?? string.Empty;
    }

    private static void OnBlockCountChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is BlockEntryCard card)
        {
            // A non-int or missing new value is treated as zero.
            int count = e.NewValue is int i ? i : 0;
            // The localized format string receives the count as argument zero.
            card.BlockCountText.Text = string.Format(LordaNia.App.Common.Loc.Get("BLOCK_ENTRY_BLOCKS_COUNT"), count);
            // Inside the callback BlockCount already returns the new value, so the visibility
            // check sees the updated count.
            card.ApplyCountVisibility();
        }
    }

    /// <summary>Hides the show-all-times link and count chip when there is only one block.</summary>
    private void ApplyCountVisibility()
    {
        // Counts of one or less, including zero and negatives, collapse both elements; a count of
        // 3 shows them.
        Visibility v = BlockCount > 1 ? Visibility.Visible : Visibility.Collapsed;
        BlockCountChip.Visibility    = v;
        ShowAllTimesLink.Visibility  = v;
    }

    /// <summary>Refresh all UI elements from current DP values (called on Loaded).</summary>
    private void RefreshAll()
    {
        DomainText.Text      = Domain;
        CategoryText.Text    = Category;
        BlockTimeText.Text   = BlockTime;
        // Same formatting as OnBlockCountChanged, repeated here so the default count of zero is
        // also rendered.
        BlockCountText.Text  = string.Format(LordaNia.App.Common.Loc.Get("BLOCK_ENTRY_BLOCKS_COUNT"), BlockCount);
        ApplyCountVisibility();
    }
}
