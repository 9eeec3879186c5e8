/*
 * Registers the attached ResourceValueClass string property on LocalizationHelper. The static Get
 * and Set pair is the accessor shape XAML needs to read and write an attached property on any
 * DependencyObject.
 */
using Microsoft.UI.Xaml;

namespace LordaNia.App.Common
{
    /// <summary>
    /// Attached <c>ResourceValueClass</c>: names the view whose strings an element's
    /// <c>{Loc:Loc}</c> lookups belong to.
    /// </summary>
    public static class LocalizationHelper
    {
        /// <summary>
        /// The default is the empty string, so an element that never sets it reads back empty
        /// rather than null.
        /// </summary>
        public static readonly DependencyProperty ResourceValueClassProperty =
            DependencyProperty.RegisterAttached(
                "ResourceValueClass",
                typeof(string),
                typeof(LocalizationHelper),
                new PropertyMetadata(string.Empty));

        public static string GetResourceValueClass(DependencyObject element) =>
            (string)element.GetValue(ResourceValueClassProperty);

        public static void SetResourceValueClass(DependencyObject element, string value) =>
            element.SetValue(ResourceValueClassProperty, value);
    }
}
