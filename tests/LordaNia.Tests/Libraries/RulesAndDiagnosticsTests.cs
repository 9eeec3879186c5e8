/*
 * Checks two rule helpers. The first turns control-plane API links, local domains and debug
 * domains into subdomain bypass rules, each tagged with its source. The second tests an IPv4
 * address against a single IP or a CIDR range.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Soltenor.Core.Platform.Diagnostics;
using Soltenor.Core.Rules;
using Soltenor.Core.Rules.Models;
using Xunit;

namespace LordaNia.Tests.Libraries;

public sealed class RulesAndDiagnosticsTests
{
    [Fact]
    public void ControlPlaneBypassRules_takes_api_hosts_normalizes_domains_and_skips_duplicates_and_invalid_urls()
    {
        // The two API links differ only in case and path, so they yield one host. ' .Corp.Local '
        // is trimmed, loses its leading dot and is lowercased, which makes 'corp.local' a
        // duplicate. The empty entry and 'not a url' are skipped.
        var rules = new ControlPlaneBypassRules(
            ["https://API.Orchestrator.example/v1", "not a url", "https://api.orchestrator.example/other"],
            ["  .Corp.Local ", "", "corp.local"],
            ["Debug.Example"],
            NullLogger<ControlPlaneBypassRules>.Instance);

        var file = rules.Build();

        Assert.Equal(1, file.Version);
        Assert.Equal(
            [("api.orchestrator.example", "control-plane"), ("corp.local", "local-domain"), ("debug.example", "debug-bypass")],
            file.Rules.Select(r => (r.Pattern, r.Source!)));
        Assert.All(file.Rules, r => Assert.Equal((RuleMatch.Subdomain, RuleAction.Bypass), (r.Match, r.Action)));
    }

    [Theory]
    [InlineData("10.1.2.3", "10.1.2.3", true)]
    [InlineData("10.1.2.4", "10.1.2.3", false)]
    [InlineData("192.168.7.200", "192.168.0.0/16", true)]
    [InlineData("192.169.0.1", "192.168.0.0/16", false)]
    [InlineData("1.2.3.4", "0.0.0.0/0", true)]
    [InlineData("10.1.2.300", "10.0.0.0/8", false)]
    [InlineData("10.1.2.3", "10.0.0.0/33", false)]
    [InlineData("10.1.2.3", "10.0.0.0/x", false)]
    [InlineData("not-an-ip", "10.0.0.0/8", false)]
    public void CidrComparator_matches_plain_ips_and_prefixes_and_refuses_bad_input(string ip, string cidr, bool expected)
    {
        Assert.Equal(expected, new CidrComparator().IsIpInCidr(ip, cidr));
    }
}
