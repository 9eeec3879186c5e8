/*
 * Checks how blocked statistic records become per-domain entries and logical block events. Records
 * are built with the Blocked helper at offsets from a fixed base time and passed to
 * BlockedDomainGrouping. The first test checks that a trailing dot is ignored, that entries come
 * newest first, and how close blocks of one domain collapse. The theory checks which block reason
 * becomes the entry's category.
 */
using LordaNia.Service.Workflow;
using Soltenor.Core.Storage.Models;
using Xunit;

namespace LordaNia.Tests.Service;

public sealed class BlockedDomainGroupingTests
{
    /// <summary>
    /// A fixed base time keeps every offset in these tests, and so the expected times, the same on
    /// each run.
    /// </summary>
    private static readonly DateTime T0 = new(2026, 12, 1, 10, 0, 0);

    private static StatisticRecord Blocked(string url, DateTime at, string? reason = null) =>
        new() { Url = url, Date = at, Status = Status.Blocked, BlockReason = reason };

    [Fact]
    public void Blocks_of_one_domain_inside_a_60_second_window_collapse_into_one_event()
    {
        // The first a.test has a trailing dot, yet all three a.test rows must group under one
        // domain.
        var records = new[]
        {
            Blocked("a.test.", T0.AddSeconds(5)), Blocked("a.test", T0.AddSeconds(50)),
            Blocked("a.test", T0.AddSeconds(70)), Blocked("b.test", T0.AddMinutes(5)),
        };

        var entries = BlockedDomainGrouping.FromRecords(records);

        // b.test was blocked last (at 5 minutes), so it comes before a.test, whose last block is
        // at 70 seconds.
        Assert.Equal(["b.test", "a.test"], entries.Select(e => e.Domain));
        var a = entries[1];
        // The 5 s and 50 s blocks fall inside one 60-second window that opens at 5 s. The block at
        // 70 s is 65 s after that opening, so it starts a second event, which gives a count of 2.
        Assert.Equal(2, a.Count);
        // Each event is listed by its latest time, newest first: 70 s, then 50 s. The 5 s block
        // does not appear separately.
        Assert.Equal([T0.AddSeconds(70), T0.AddSeconds(50)], a.AllTimes);
        Assert.Equal(T0.AddSeconds(70), a.LastBlocked);
        // Two logical events for a.test plus one for b.test make 3.
        Assert.Equal(3, BlockedDomainGrouping.CountLogicalEvents(records));
    }

    [Theory]
    [InlineData(new[] { "Custom policy", "SOLTENOR Canadian Shield - Phishing Blocked" }, "soltenor-protect-phishing")]
    [InlineData(new[] { "Custom policy" }, "Custom policy")]
    [InlineData(new[] { "SOLTENOR Canadian Shield - Blocked", "Custom policy" }, "Custom policy")]
    [InlineData(new[] { "SOLTENOR Canadian Shield - Blocked" }, null)]
    public void The_organisation_category_is_preferred_and_the_generic_text_gives_none(string[] reasons, string? expected)
    {
        // All reasons belong to c.test, one minute apart, so exactly one entry is expected
        // whatever its event count.
        var entry = Assert.Single(BlockedDomainGrouping.FromRecords(reasons.Select((r, i) => Blocked("c.test", T0.AddMinutes(i), r))));
        Assert.Equal(expected, entry.Category);
    }
}
