/*
 * Looks up localized strings by key through one shared resource loader.
 */
using Microsoft.Windows.ApplicationModel.Resources;

namespace LordaNia.App.Common
{
    internal static class Loc
    {
        private static readonly ResourceLoader Loader = new();

        public static string Get(string key) => Loader.GetString(key);
    }
}
