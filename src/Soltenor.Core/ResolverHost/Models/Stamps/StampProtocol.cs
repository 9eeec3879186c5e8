namespace Soltenor.Core.ResolverHost.Models.Stamps;

/// <summary>
/// The stamp protocol type indicates which protocol to use for connecting to the server.
/// https://dnscrypt.info/stamps-specifications/
/// </summary>
public enum StampProtocol
{
    /// <summary>Plain old DNS</summary>
    Plain = 0x00,

    /// <summary>DNSCrypt</summary>
    DnsCrypt = 0x01,

    /// <summary>DNS over HTTPS</summary>
    DoH = 0x02,

    /// <summary>TLS (DNS-over-TLS)</summary>
    TLS = 0x03,

    /// <summary>DNSCrypt relay</summary>
    DNSCryptRelay = 0x04,

    /// <summary>Unknown protocol.</summary>
    Unknown = 0x05
}
