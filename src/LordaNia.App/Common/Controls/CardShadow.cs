/*
 * Draws a soft drop shadow behind a XAML element by attaching a composition sprite visual as the
 * element's child visual. Turning IsEnabled on subscribes Loaded and SizeChanged and builds the
 * shadow at once. Each of those events rebuilds it at the current actual size, so the shadow
 * follows layout. The shadow's outline is a rounded rectangle sized like the element, with corners
 * from the separate CornerRadius attached value; it is rendered to a visual surface and used as
 * the shadow mask. Turning IsEnabled off unsubscribes both events and removes the child visual.
 */
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Hosting;

namespace LordaNia.App.Common.Controls;

/// <summary>
/// Attached property that draws a Figma-matched card drop shadow
/// around any FrameworkElement using Composition APIs.
/// Figma spec: blur 15.1, offset-y 5.5, color rgba(0,0,0,0.04).
/// </summary>
public static class CardShadow
{
    private const float BlurRadius = 15.1f;
    private const float OffsetY = 5.5f;
    private const float ShadowOpacity = 0.04f;

    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(CardShadow),
            new PropertyMetadata(false, OnIsEnabledChanged));

    /// <summary>
    /// Has no change callback; it is read only when the shadow is built, so changing it alone does
    /// not redraw until the next Loaded or SizeChanged.
    /// </summary>
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.RegisterAttached("CornerRadius", typeof(double), typeof(CardShadow),
            new PropertyMetadata(0.0));

    public static bool GetIsEnabled(DependencyObject obj) =>
        (bool)obj.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DependencyObject obj, bool value) =>
        obj.SetValue(IsEnabledProperty, value);

    public static double GetCornerRadius(DependencyObject obj) =>
        (double)obj.GetValue(CornerRadiusProperty);

    public static void SetCornerRadius(DependencyObject obj, double value) =>
        obj.SetValue(CornerRadiusProperty, value);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Anything other than a FrameworkElement is ignored, because the shadow needs ActualWidth,
        // ActualHeight and the layout events.
        if (d is not FrameworkElement element)
            return;

        if ((bool)e.NewValue)
        {
            element.Loaded += OnElementLoaded;
            element.SizeChanged += OnElementSizeChanged;
            // Built right away in case the element is already laid out; if it is not, ApplyShadow
            // returns early and Loaded or SizeChanged builds it later.
            ApplyShadow(element);
        }
        else
        {
            element.Loaded -= OnElementLoaded;
            element.SizeChanged -= OnElementSizeChanged;
            // Passing null detaches the shadow visual set by ApplyShadow.
            ElementCompositionPreview.SetElementChildVisual(element, null);
        }
    }

    private static void OnElementLoaded(object sender, RoutedEventArgs e)
    {
        ApplyShadow((FrameworkElement)sender);
    }

    private static void OnElementSizeChanged(object sender, SizeChangedEventArgs e)
    {
        ApplyShadow((FrameworkElement)sender);
    }

    private static void ApplyShadow(FrameworkElement element)
    {
        var width = (float)element.ActualWidth;
        var height = (float)element.ActualHeight;

        // Before layout the actual size is 0×0, so nothing is built; for example, a new element
        // waits for its first SizeChanged.
        if (width <= 0 || height <= 0)
            return;

        var elementVisual = ElementCompositionPreview.GetElementVisual(element);
        var compositor = elementVisual.Compositor;
        var size = new System.Numerics.Vector2(width, height);

        // Build a rounded rect outline to act as the shadow mask
        var geometry = compositor.CreateRoundedRectangleGeometry();
        geometry.Size = size;
        var cornerRadius = (float)GetCornerRadius(element);
        geometry.CornerRadius = new System.Numerics.Vector2(cornerRadius, cornerRadius);

        var shapeVisual = compositor.CreateShapeVisual();
        shapeVisual.Size = size;

        var spriteShape = compositor.CreateSpriteShape(geometry);
        // Only the fill's alpha matters here, since it shapes the mask; the shadow's own color and
        // opacity decide how it looks.
        spriteShape.FillBrush = compositor.CreateColorBrush(Microsoft.UI.Colors.Black);
        shapeVisual.Shapes.Add(spriteShape);

        var surface = compositor.CreateVisualSurface();
        surface.SourceVisual = shapeVisual;
        surface.SourceSize = size;

        var shadow = compositor.CreateDropShadow();
        shadow.BlurRadius = BlurRadius;
        shadow.Offset = new System.Numerics.Vector3(0, OffsetY, 0);
        shadow.Opacity = ShadowOpacity;
        shadow.Color = Microsoft.UI.Colors.Black;
        shadow.Mask = compositor.CreateSurfaceBrush(surface);

        var spriteVisual = compositor.CreateSpriteVisual();
        spriteVisual.Size = size;
        // The sprite visual has no brush of its own, so only its shadow is drawn.
        spriteVisual.Shadow = shadow;

        // Each call builds a new visual graph and replaces the previous child visual, so a resize
        // rebuilds the shadow rather than updating it.
        ElementCompositionPreview.SetElementChildVisual(element, spriteVisual);
    }
}
