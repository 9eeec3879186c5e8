/*
 * A tappable settings row that pushes its dependency properties (SVG icon URI, title, font glyph,
 * chevron visibility, automation name) into named elements from its XAML. Each change callback
 * updates its target right away. RefreshAll, run on Loaded, copies the icon, title, glyph and
 * chevron values again, so defaults that never raised a callback still reach the elements. The
 * automation name is set on the row itself and only by its callback. A tap anywhere on the row
 * raises Click.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace LordaNia.App.Common.Controls;

public sealed partial class SettingsRow : UserControl
{
    public static readonly DependencyProperty IconSourceProperty =
        DependencyProperty.Register(
            nameof(IconSource),
            typeof(string),
            typeof(SettingsRow),
            new PropertyMetadata(string.Empty, OnIconSourceChanged));

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(
            nameof(Title),
            typeof(string),
            typeof(SettingsRow),
            new PropertyMetadata(string.Empty, OnTitleChanged));

    /// <summary>
    /// The default of true raises no change callback, so the chevron's initial visibility comes
    /// from RefreshAll on Loaded.
    /// </summary>
    public static readonly DependencyProperty ShowChevronProperty =
        DependencyProperty.Register(
            nameof(ShowChevron),
            typeof(bool),
            typeof(SettingsRow),
            new PropertyMetadata(true, OnShowChevronChanged));

    public static readonly DependencyProperty GlyphProperty =
        DependencyProperty.Register(
            nameof(Glyph),
            typeof(string),
            typeof(SettingsRow),
            new PropertyMetadata(string.Empty, OnGlyphChanged));

    public static readonly DependencyProperty ItemAutomationNameProperty =
        DependencyProperty.Register(
            nameof(ItemAutomationName),
            typeof(string),
            typeof(SettingsRow),
            new PropertyMetadata(string.Empty, OnItemAutomationNameChanged));

    /// <summary>
    /// Raised from Tapped with the row as sender and EventArgs.Empty, so handlers get no tap
    /// details.
    /// </summary>
    public event EventHandler Click;

    public SettingsRow()
    {
        InitializeComponent();
        // Loaded can fire again when the row re-enters the visual tree; RefreshAll only reassigns
        // values, so repeating it is harmless.
        Loaded += (_, _) => RefreshAll();
        Tapped += OnTapped;
    }

    public string IconSource
    {
        get => (string)GetValue(IconSourceProperty);
        set => SetValue(IconSourceProperty, value);
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public bool ShowChevron
    {
        get => (bool)GetValue(ShowChevronProperty);
        set => SetValue(ShowChevronProperty, value);
    }

    /// <summary>A font glyph shown in the icon column.</summary>
    public string Glyph
    {
        get => (string)GetValue(GlyphProperty);
        set => SetValue(GlyphProperty, value);
    }

    /// <summary>The row's name for assistive technology.</summary>
    public string ItemAutomationName
    {
        get => (string)GetValue(ItemAutomationNameProperty);
        set => SetValue(ItemAutomationNameProperty, value);
    }

    private static void OnGlyphChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is SettingsRow row)
        {
            // A null new value becomes an empty string, which clears the glyph.
            row.GlyphIcon.Glyph = e.NewValue as string ?? string.Empty;
        }
    }

    private static void OnItemAutomationNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // The name is set on the row, not on an inner element, so no cast is needed; RefreshAll
        // never touches it.
        AutomationProperties.SetName(d, e.NewValue as string ?? string.Empty);
    }

    private void OnTapped(object sender, TappedRoutedEventArgs e)
    {
        Click?.Invoke(this, EventArgs.Empty);
    }

    private static void OnIconSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is SettingsRow row)
        {
            row.ApplyIcon(e.NewValue as string);
        }
    }

    private static void OnTitleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is SettingsRow row)
        {
            row.TitleText.Text = e.NewValue as string ?? string.Empty;
        }
    }

    private static void OnShowChevronChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is SettingsRow row)
        {
            // A null or non-bool value counts as false, which collapses the chevron.
            var show = e.NewValue is bool value && value;
            row.ChevronImage.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void RefreshAll()
    {
        ApplyIcon(IconSource);
        TitleText.Text = Title;
        GlyphIcon.Glyph = Glyph;
        ChevronImage.Visibility = ShowChevron ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ApplyIcon(string source)
    {
        // Null, empty or whitespace-only sources clear the image and skip Uri parsing.
        if (string.IsNullOrWhiteSpace(source))
        {
            IconImage.Source = null;
            return;
        }

        // The string must be an absolute URI, because the Uri(string) constructor throws
        // UriFormatException for relative or malformed input.
        IconImage.Source = new SvgImageSource(new Uri(source));
    }
}
