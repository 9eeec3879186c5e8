/*
 * Declares an empty class with no members in this namespace.
 */
namespace DnsFirewall.DriverBridge.Interop {

public class DnsFirewallDriverBridge {
}

}
