/*
 * Maps a window width to content padding. Sides are 24 below 900, 40 from 900 and 64 from 1300,
 * with 20 above and below by default.
 */
using Microsoft.UI.Xaml;

namespace LordaNia.App.Common.Layout;

/// <summary>Content padding that widens its sides with the window.</summary>
public static class LayoutBreakpoints
{
    public const double MediumWidth = 900;
    public const double WideWidth = 1300;

    private const double DefaultVertical = 20;

    public static Thickness ContentPadding(double width) =>
        ContentPadding(width, DefaultVertical, SidePadding(width), DefaultVertical);

    /// <summary>
    /// Only the left side follows the width here; right, top and bottom are taken as given.
    /// </summary>
    public static Thickness ContentPadding(double width, double top, double right, double bottom) =>
        new(SidePadding(width), top, right, bottom);

    private static double SidePadding(double width) =>
        width >= WideWidth ? 64 : width >= MediumWidth ? 40 : 24;
}
