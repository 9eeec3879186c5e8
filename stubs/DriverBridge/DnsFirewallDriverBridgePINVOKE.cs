// STAND-IN for the P/Invoke class that SWIG generates over the native DnsFirewallDriverBridge
// library (the user-mode bridge to the kernel DNS filter driver plus the in-process DNSCrypt
// resolver). That library is a device and host that cannot run here, so this plain managed
// class keeps each controller's and stats object's state behind its handle instead.
// NO DNS TRAFFIC IS FILTERED OR RESOLVED HERE: the counters stay at zero.
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace DnsFirewall.DriverBridge.Interop {

internal static class DnsFirewallDriverBridgePINVOKE {

  internal const string StandInResolverVersion = "stand-in";

  private sealed class ControllerState {
    public string DriverServiceName = "";
    public string DriverDevicePath = "";
    public string LogDirectory = "";
    public string ResolverIp = "";
    public ushort ResolverPort;
    public int ThreadCount;
    public bool SyntheticMode;
    public bool UseSidecarResolver;
    public bool Running;
    public bool ResolverLoaded;
    public bool ResolverInitialized;
    public bool BypassAll;
    public long Heartbeats;
    public List<(string Pattern, int Match, int Action, string Via, string Source)> Rules = new();
    public List<(string Pattern, int Match, int Action, string Via, string Source)> PendingRules;
    public bool DriverInstalled => DriverServiceName.Length > 0 && DriverDevicePath.Length > 0;
  }

  private sealed class StatsState {
    public bool EngineActive;
    public long QueriesIntercepted, ResponsesInjected, QueriesTimedOut, PacketsPermitted;
    public int PendingQueryCount, PendingIrpCount;
    public long ResolveAttempts, ResolveFailures, ConsecutiveResolveFailures;
    public bool BypassModeActive;
    public long PacketsPermittedBypass;
  }

  private static readonly ConcurrentDictionary<IntPtr, object> Objects = new();
  private static long _nextHandle;

  private static IntPtr Add(object state) {
    var handle = new IntPtr(Interlocked.Increment(ref _nextHandle));
    Objects[handle] = state;
    return handle;
  }

  private static T Get<T>(HandleRef handle) where T : class {
    if (Objects.TryGetValue(handle.Handle, out var state) && state is T typed) return typed;
    throw new ObjectDisposedException(typeof(T).Name, "Unknown or deleted native handle.");
  }

  private static ControllerState C(HandleRef handle) => Get<ControllerState>(handle);
  private static StatsState S(HandleRef handle) => Get<StatsState>(handle);

  public static class SWIGPendingException {
    [ThreadStatic] private static Exception _pending;

    public static bool Pending => _pending != null;

    /// <summary>
    /// Set overwrites any exception already pending on this thread, whereas SWIG's generated
    /// SWIGPendingException.Set throws an ApplicationException when an earlier pending exception
    /// has not been retrieved yet.
    /// </summary>
    public static void Set(Exception e) => _pending = e;

    public static Exception Retrieve() {
      var e = _pending;
      _pending = null;
      return e;
    }
  }

  private static bool RequireArg(string value, string name) {
    if (value != null) return true;
    SWIGPendingException.Set(new ArgumentNullException(name));
    return false;
  }

  // ---- DnsFilterController ----

  public static IntPtr new_DnsFilterController() => Add(new ControllerState());

  public static void delete_DnsFilterController(HandleRef self) => Objects.TryRemove(self.Handle, out _);

  public static bool DnsFilterController_SetResolverEndpoint(HandleRef self, string ip, ushort port) {
    if (!RequireArg(ip, nameof(ip))) return false;
    if (!System.Net.IPAddress.TryParse(ip, out _)) return false;
    var c = C(self);
    c.ResolverIp = ip;
    c.ResolverPort = port;
    return true;
  }

  public static void DnsFilterController_SetDriverServiceName(HandleRef self, string name) {
    if (RequireArg(name, nameof(name))) C(self).DriverServiceName = name;
  }

  public static void DnsFilterController_SetDriverDevicePath(HandleRef self, string path) {
    if (RequireArg(path, nameof(path))) C(self).DriverDevicePath = path;
  }

  public static void DnsFilterController_SetThreadCount(HandleRef self, int count) => C(self).ThreadCount = count;

  public static void DnsFilterController_SetLogDirectory(HandleRef self, string dir) {
    if (RequireArg(dir, nameof(dir))) C(self).LogDirectory = dir;
  }

  public static void DnsFilterController_SetSyntheticMode(HandleRef self, bool enabled) => C(self).SyntheticMode = enabled;

  public static void DnsFilterController_SetUseSidecarResolver(HandleRef self, bool enabled) => C(self).UseSidecarResolver = enabled;

  public static bool DnsFilterController_Start(HandleRef self) {
    var c = C(self);
    if (!c.DriverInstalled) return false;
    c.Running = true;
    return true;
  }

  public static void DnsFilterController_Stop(HandleRef self) => C(self).Running = false;

  public static bool DnsFilterController_IsRunning(HandleRef self) => C(self).Running;

  public static bool DnsFilterController_IsDriverInstalled(HandleRef self) => C(self).DriverInstalled;

  public static IntPtr DnsFilterController_GetStats(HandleRef self) {
    var c = C(self);
    return Add(new StatsState { EngineActive = c.Running, BypassModeActive = c.BypassAll });
  }

  public static void DnsFilterController_Heartbeat(HandleRef self) => Interlocked.Increment(ref C(self).Heartbeats);

  public static bool DnsFilterController_LoadResolver(HandleRef self, string dllDir) {
    if (!RequireArg(dllDir, nameof(dllDir))) return false;
    C(self).ResolverLoaded = true;
    return true;
  }

  public static bool DnsFilterController_InitResolver(HandleRef self, string tomlPath, string logDir) {
    if (!RequireArg(tomlPath, nameof(tomlPath)) || !RequireArg(logDir, nameof(logDir))) return false;
    var c = C(self);
    if (!c.ResolverLoaded || !File.Exists(tomlPath)) return false;
    c.ResolverInitialized = true;
    return true;
  }

  public static bool DnsFilterController_ReloadResolver(HandleRef self, string tomlPath) {
    if (!RequireArg(tomlPath, nameof(tomlPath))) return false;
    var c = C(self);
    return c.ResolverInitialized && File.Exists(tomlPath);
  }

  public static void DnsFilterController_UnloadResolver(HandleRef self) {
    var c = C(self);
    c.ResolverLoaded = false;
    c.ResolverInitialized = false;
  }

  public static bool DnsFilterController_IsResolverReady(HandleRef self) {
    var c = C(self);
    return c.ResolverLoaded && c.ResolverInitialized;
  }

  public static string DnsFilterController_GetResolverVersion(HandleRef self) =>
    C(self).ResolverLoaded ? StandInResolverVersion : "";

  public static void DnsFilterController_BeginRuleUpdate(HandleRef self) => C(self).PendingRules = new();

  public static bool DnsFilterController_AddRule(HandleRef self, string pattern, int match, int action, string via, string source) {
    if (!RequireArg(pattern, nameof(pattern))) return false;
    var c = C(self);
    if (c.PendingRules == null || pattern.Length == 0 || match is < 0 or > 1 || action is < 1 or > 3) return false;
    c.PendingRules.Add((pattern, match, action, via, source));
    return true;
  }

  public static bool DnsFilterController_CommitRuleUpdate(HandleRef self) {
    var c = C(self);
    if (c.PendingRules == null) return false;
    c.Rules = c.PendingRules;
    c.PendingRules = null;
    return true;
  }

  public static void DnsFilterController_ClearRules(HandleRef self) => C(self).Rules = new();

  public static int DnsFilterController_GetRuleCount(HandleRef self) => C(self).Rules.Count;

  public static void DnsFilterController_SetBypassAllMode(HandleRef self, bool enabled) => C(self).BypassAll = enabled;

  // ---- DnsFilterStats ----

  public static IntPtr new_DnsFilterStats() => Add(new StatsState());

  public static void delete_DnsFilterStats(HandleRef self) => Objects.TryRemove(self.Handle, out _);

  public static void DnsFilterStats_EngineActive_set(HandleRef self, bool value) => S(self).EngineActive = value;
  public static bool DnsFilterStats_EngineActive_get(HandleRef self) => S(self).EngineActive;
  public static void DnsFilterStats_QueriesIntercepted_set(HandleRef self, long value) => S(self).QueriesIntercepted = value;
  public static long DnsFilterStats_QueriesIntercepted_get(HandleRef self) => S(self).QueriesIntercepted;
  public static void DnsFilterStats_ResponsesInjected_set(HandleRef self, long value) => S(self).ResponsesInjected = value;
  public static long DnsFilterStats_ResponsesInjected_get(HandleRef self) => S(self).ResponsesInjected;
  public static void DnsFilterStats_QueriesTimedOut_set(HandleRef self, long value) => S(self).QueriesTimedOut = value;
  public static long DnsFilterStats_QueriesTimedOut_get(HandleRef self) => S(self).QueriesTimedOut;
  public static void DnsFilterStats_PacketsPermitted_set(HandleRef self, long value) => S(self).PacketsPermitted = value;
  public static long DnsFilterStats_PacketsPermitted_get(HandleRef self) => S(self).PacketsPermitted;
  public static void DnsFilterStats_PendingQueryCount_set(HandleRef self, int value) => S(self).PendingQueryCount = value;
  public static int DnsFilterStats_PendingQueryCount_get(HandleRef self) => S(self).PendingQueryCount;
  public static void DnsFilterStats_PendingIrpCount_set(HandleRef self, int value) => S(self).PendingIrpCount = value;
  public static int DnsFilterStats_PendingIrpCount_get(HandleRef self) => S(self).PendingIrpCount;
  public static void DnsFilterStats_ResolveAttempts_set(HandleRef self, long value) => S(self).ResolveAttempts = value;
  public static long DnsFilterStats_ResolveAttempts_get(HandleRef self) => S(self).ResolveAttempts;
  public static void DnsFilterStats_ResolveFailures_set(HandleRef self, long value) => S(self).ResolveFailures = value;
  public static long DnsFilterStats_ResolveFailures_get(HandleRef self) => S(self).ResolveFailures;
  public static void DnsFilterStats_ConsecutiveResolveFailures_set(HandleRef self, long value) => S(self).ConsecutiveResolveFailures = value;
  public static long DnsFilterStats_ConsecutiveResolveFailures_get(HandleRef self) => S(self).ConsecutiveResolveFailures;
  public static void DnsFilterStats_BypassModeActive_set(HandleRef self, bool value) => S(self).BypassModeActive = value;
  public static bool DnsFilterStats_BypassModeActive_get(HandleRef self) => S(self).BypassModeActive;
  public static void DnsFilterStats_PacketsPermittedBypass_set(HandleRef self, long value) => S(self).PacketsPermittedBypass = value;
  public static long DnsFilterStats_PacketsPermittedBypass_get(HandleRef self) => S(self).PacketsPermittedBypass;
}

}
