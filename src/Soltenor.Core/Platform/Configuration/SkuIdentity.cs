/*
 * Maps each of the four supported product and environment pairs to fixed driver identifiers. Any
 * other pair throws ArgumentOutOfRangeException, which names the product parameter even when the
 * environment is the unmatched part.
 */
namespace Soltenor.Core.Platform.Configuration;

// (SoltenorProduct, SoltenorEnv) -> SKU registration identifiers.
public static class SkuIdentity
{
    public static string DriverServiceName(SoltenorProduct product, SoltenorEnv env) => (product, env) switch
    {
        (SoltenorProduct.DnsFirewall, SoltenorEnv.Production) => "SoltenorDnsFilter",
        (SoltenorProduct.DnsFirewall, SoltenorEnv.OTE)        => "SoltenorDnsFilterOTE",
        (SoltenorProduct.LordaNia, SoltenorEnv.Production)  => "LordaNiaFilter",
        (SoltenorProduct.LordaNia, SoltenorEnv.OTE)         => "LordaNiaFilterOTE",
        _ => throw new ArgumentOutOfRangeException(nameof(product), $"Unsupported (product, env): ({product}, {env})"),
    };

    /// <summary>
    /// Prefixes the service name with the Windows device namespace, e.g. LordaNia with OTE gives
    /// \\.\LordaNiaFilterOTE.
    /// </summary>
    public static string DriverDevicePath(SoltenorProduct product, SoltenorEnv env) =>
        @"\\.\" + DriverServiceName(product, env);

    /// <summary>
    /// Each pair gets a distinct weight: Production ranks above OTE, and within each environment
    /// DnsFirewall ranks above LordaNia.
    /// </summary>
    public static ushort SublayerWeight(SoltenorProduct product, SoltenorEnv env) => (product, env) switch
    {
        (SoltenorProduct.DnsFirewall, SoltenorEnv.Production) => 0xF000,
        (SoltenorProduct.LordaNia, SoltenorEnv.Production)  => 0xE000,
        (SoltenorProduct.DnsFirewall, SoltenorEnv.OTE)        => 0xD000,
        (SoltenorProduct.LordaNia, SoltenorEnv.OTE)         => 0xC000,
        _ => throw new ArgumentOutOfRangeException(nameof(product), $"Unsupported (product, env): ({product}, {env})"),
    };
}
