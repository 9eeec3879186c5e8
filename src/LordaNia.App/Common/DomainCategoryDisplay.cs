/*
 * Maps a category slug to its localized display name. Each category accepts both its protect- and
 * category-prefixed slug, and an unrecognized slug is returned unchanged as its own label.
 */
namespace LordaNia.App.Common
{
    internal static class DomainCategoryDisplay
    {
        public static string ForSlug(string slug) => slug switch
        {
            "soltenor-protect-malware" or "soltenor-category-malware" => Loc.Get("DOMAIN_CATEGORY_MALWARE"),
            "soltenor-protect-phishing" or "soltenor-category-phishing" => Loc.Get("DOMAIN_CATEGORY_PHISHING"),
            "soltenor-category-botnet" or "soltenor-protect-botnet" => Loc.Get("DOMAIN_CATEGORY_BOTNET"),
            "soltenor-category-adult" or "soltenor-protect-adult" => Loc.Get("DOMAIN_CATEGORY_ADULT"),
            _ => slug
        };
    }
}
