/*
 * Gives pointer feedback by changing an element's opacity: entering dims it, pressing dims it
 * further, releasing returns it to the hover level, and leaving, cancelling or losing capture
 * restore full opacity. The IsEnabled attached value adds or removes the same six handlers, and
 * turning it off also resets opacity so the element is not left dimmed.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;

namespace LordaNia.App.Common.Controls;

/// <summary>
/// Attached property that applies a subtle opacity reduction on pointer-over,
/// providing hover feedback on clickable card elements.
/// </summary>
public static class HoverEffect
{
    private const double HoverOpacity = 0.85;
    private const double PressedOpacity = 0.7;
    /// <summary>
    /// Written directly to Opacity on exit, so any other opacity set on the element is overwritten
    /// with 1.0.
    /// </summary>
    private const double NormalOpacity = 1.0;

    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(HoverEffect),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static bool GetIsEnabled(DependencyObject obj) =>
        (bool)obj.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DependencyObject obj, bool value) =>
        obj.SetValue(IsEnabledProperty, value);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element)
            return;

        if ((bool)e.NewValue)
        {
            element.PointerEntered += OnPointerEntered;
            element.PointerExited += OnPointerExited;
            element.PointerPressed += OnPointerPressed;
            element.PointerReleased += OnPointerReleased;
            // Cancel and capture loss reuse the exit handler, so the element does not stay dimmed
            // when a pointer sequence ends without a normal exit.
            element.PointerCanceled += OnPointerExited;
            element.PointerCaptureLost += OnPointerExited;
        }
        else
        {
            element.PointerEntered -= OnPointerEntered;
            element.PointerExited -= OnPointerExited;
            element.PointerPressed -= OnPointerPressed;
            element.PointerReleased -= OnPointerReleased;
            element.PointerCanceled -= OnPointerExited;
            element.PointerCaptureLost -= OnPointerExited;
            // Reset in case the element was hovered or pressed at the moment the effect was
            // switched off.
            element.Opacity = NormalOpacity;
        }
    }

    private static void OnPointerEntered(object sender, PointerRoutedEventArgs e)
    {
        var element = (FrameworkElement)sender;
        element.Opacity = HoverOpacity;
    }

    private static void OnPointerExited(object sender, PointerRoutedEventArgs e)
    {
        var element = (FrameworkElement)sender;
        element.Opacity = NormalOpacity;
    }

    private static void OnPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        var element = (FrameworkElement)sender;
        element.Opacity = PressedOpacity;
    }

    private static void OnPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        var element = (FrameworkElement)sender;
        // Release goes back to the hover level rather than full opacity; a later exit restores
        // 1.0.
        element.Opacity = HoverOpacity;
    }
}
