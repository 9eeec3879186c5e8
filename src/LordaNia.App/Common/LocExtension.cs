using Microsoft.UI.Xaml.Markup;

namespace LordaNia.App.Common
{
    /// <summary>XAML access to the string resources: <c>{Loc:Loc Key=SETTINGS_VERSION}</c>.</summary>
    [MarkupExtensionReturnType(ReturnType = typeof(string))]
    public sealed partial class LocExtension : MarkupExtension
    {
        public string Key { get; set; } = string.Empty;

        /// <summary>
        /// Looked up once when the XAML loads, so the text does not follow later language changes.
        /// </summary>
        protected override object ProvideValue() => Loc.Get(Key);
    }
}
