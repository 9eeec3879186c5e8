/*
 * Turns blocked-query statistic records into one entry per domain and counts the same logical
 * events. Domains are keyed with one trailing dot removed, and block times are bucketed into fixed
 * windows by dividing DateTime ticks. Repeated blocks of one domain in one window therefore count
 * once. Each entry keeps the latest time of each window, newest first, plus a category slug chosen
 * from the records' block-reason texts.
 */
using Soltenor.Core.Storage.Models;
using LordaNia.Common.Ipc.Models;

namespace LordaNia.Service.Workflow;

internal static class BlockedDomainGrouping
{
    private const string CategorySlugPrefix = "soltenor-protect-";
    private const string GenericBlockedEdeText = "SOLTENOR Canadian Shield - Blocked";
    /// <summary>
    /// 600,000,000 ticks of 100 ns each make 60 seconds. Buckets are aligned to multiples of this
    /// value rather than sliding, so blocks at 12:00:59 and 12:01:01 fall into different buckets.
    /// </summary>
    private const long BlockGroupingWindowTicks = 600000000L;

    public static IReadOnlyList<BlockedDomainEntry> FromRecords(IEnumerable<StatisticRecord> blockedRecords)
    {
        return blockedRecords
            .GroupBy(record => NormalizeDomain(record.Url))
            .Select(group =>
            {
                var collapsedTimes = CollapseBlockTimes(group.Select(record => record.Date));
                var categorySlug = ResolveCategorySlug(group.Select(record => record.BlockReason));
                return new BlockedDomainEntry(
                    group.Key,
                    collapsedTimes.Count,
                    collapsedTimes[0],
                    collapsedTimes,
                    categorySlug);
            })
            .OrderByDescending(entry => entry.LastBlocked)
            .ToList();
    }

    /// <summary>
    /// Counts distinct (domain, window) pairs, which equals the sum of the per-domain counts that
    /// FromRecords gives for the same records.
    /// </summary>
    public static int CountLogicalEvents(IEnumerable<StatisticRecord> records)
    {
        return records
            .GroupBy(record => (NormalizeDomain(record.Url), record.Date.Ticks / BlockGroupingWindowTicks))
            .Count();
    }

    private static string? ResolveCategorySlug(IEnumerable<string?> reasonTexts)
    {
        var categorySlugs = reasonTexts
            .Where(text => !string.IsNullOrEmpty(text))
            .Select(MapEdeTextToCategory)
            .Where(slug => slug != null)
            .ToList();

        // A prefixed slug wins regardless of where it appears in the list. Otherwise the first
        // mapped value is used, or null when nothing mapped.
        var orgCategory = categorySlugs
            .FirstOrDefault(slug => slug != null && slug.StartsWith(CategorySlugPrefix, StringComparison.Ordinal));

        if (orgCategory != null)
        {
            return orgCategory;
        }

        return categorySlugs.Count > 0 ? categorySlugs[0] : null;
    }

    private static string? MapEdeTextToCategory(string? edeText)
    {
        if (edeText == null)
        {
            return null;
        }

        if (EdeTextToCategorySlug.TryGetValue(edeText, out var slug))
        {
            return slug;
        }

        // The generic text carries no category, so it maps to null and is dropped. Any other
        // unknown text is returned unchanged as its own slug.
        if (edeText == GenericBlockedEdeText)
        {
            return null;
        }

        return edeText;
    }

    private static List<DateTime> CollapseBlockTimes(IEnumerable<DateTime> times)
    {
        return times
            .GroupBy(date => date.Ticks / BlockGroupingWindowTicks)
            .Select(bucket => bucket.Max())
            .OrderByDescending(date => date)
            .ToList();
    }

    private static string NormalizeDomain(string domain)
    {
        return domain.EndsWith('.') ? domain[..^1] : domain;
    }

    private static readonly Dictionary<string, string> EdeTextToCategorySlug = new()
    {
        ["SOLTENOR Canadian Shield - Malware Blocked"] = "soltenor-protect-malware",
        ["SOLTENOR Canadian Shield - Phishing Blocked"] = "soltenor-protect-phishing",
        ["SOLTENOR Canadian Shield - Botnet Blocked"] = "soltenor-protect-botnet",
        ["SOLTENOR Canadian Shield - Adult Content Blocked"] = "soltenor-protect-adult",
    };

}
