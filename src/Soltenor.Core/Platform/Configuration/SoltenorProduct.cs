/*
 * Names exactly two products: DnsFirewall and LordaNia.
 */
namespace Soltenor.Core.Platform.Configuration;

public enum SoltenorProduct
{
    DnsFirewall,
    LordaNia,
}
