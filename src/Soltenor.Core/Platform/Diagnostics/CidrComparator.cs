/*
 * Checks whether a dotted IPv4 address lies inside a network given as CIDR text or as a single
 * address. Both are turned into 32-bit integers and compared under the prefix mask. Any unparsable
 * input yields false.
 */
namespace Soltenor.Core.Platform.Diagnostics;

public sealed class CidrComparator : ICidrComparator
{
    public bool IsIpInCidr(string ip, string cidr)
    {
        var ipUint = IpToUInt32(ip);
        if (ipUint is null) return false;

        // A bare address is treated as /32, so it matches only itself.
        var normalized = IsPlainIp(cidr) ? cidr + "/32" : cidr;
        var net = ParseCidr(normalized);
        if (net is null) return false;

        return (ipUint.Value & net.Value.mask) == net.Value.network;
    }

    private static uint? IpToUInt32(string ip)
    {
        var parts = ip.Split('.');
        if (parts.Length != 4) return null;
        var octets = new uint[4];
        for (int i = 0; i < 4; i++)
        {
            if (!uint.TryParse(parts[i], out octets[i]) || octets[i] > 255) return null;
        }
        return (octets[0] << 24) | (octets[1] << 16) | (octets[2] << 8) | octets[3];
    }

    private static (uint network, uint mask)? ParseCidr(string cidr)
    {
        var slash = cidr.Split('/');
        string ipPart;
        int prefix;

        if (slash.Length == 1)
        {
            ipPart = slash[0];
            prefix = 32;
        }
        else if (slash.Length == 2)
        {
            ipPart = slash[0];
            if (!int.TryParse(slash[1], out prefix)) return null;
        }
        else
        {
            return null;
        }

        var ipUint = IpToUInt32(ipPart);
        if (ipUint is null) return null;

        if (prefix < 0 || prefix > 32) return null;

        // Prefix 0 needs its own case because C# masks int shift counts to five bits, so -1 << 32
        // would stay all ones. Prefix 24 gives -1 << 8, which is 0xFFFFFF00.
        var mask = prefix == 0 ? 0u : (uint)(-1 << (32 - prefix));
        var network = ipUint.Value & mask;

        return (network, mask);
    }

    private static bool IsPlainIp(string input) => !input.Contains('/') && IpToUInt32(input) is not null;
}
