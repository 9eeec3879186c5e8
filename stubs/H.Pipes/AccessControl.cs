// STAND-IN for the H.Pipes.AccessControl package (not served here): the ACL a PipeServer
// creates its pipe instances with (Windows only; see PipeServer.CreateServerStream).
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace H.Pipes.AccessControl;

[SupportedOSPlatform("windows")]
public static class PipeServerExtensions
{
    public static void SetPipeSecurity<T>(this PipeServer<T> server, PipeSecurity pipeSecurity)
    {
        server.PipeSecurity = pipeSecurity;
    }

    public static void AddAccessRules<T>(this PipeServer<T> server, IEnumerable<PipeAccessRule> rules)
    {
        server.PipeSecurity ??= new PipeSecurity();
        foreach (var rule in rules) server.PipeSecurity.AddAccessRule(rule);
    }

    public static void AllowUsersReadWrite<T>(this PipeServer<T> server)
    {
        var users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
        server.AddAccessRules(new[] { new PipeAccessRule(users, PipeAccessRights.ReadWrite, AccessControlType.Allow) });
    }
}
