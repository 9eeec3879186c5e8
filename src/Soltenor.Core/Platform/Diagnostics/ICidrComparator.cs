namespace Soltenor.Core.Platform.Diagnostics;

/// <summary>
/// Validates whether an IP address falls within a CIDR range.
/// </summary>
public interface ICidrComparator
{
    /// <summary>
    /// Both arguments are plain strings, so parsing and handling of malformed input fall to each
    /// implementation.
    /// </summary>
    bool IsIpInCidr(string ip, string cidr);
}
