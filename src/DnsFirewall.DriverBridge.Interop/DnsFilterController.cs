/*
 * Wraps a native filter controller in a managed class that holds the native pointer in a HandleRef
 * and forwards each public call to a static entry point on DnsFirewallDriverBridgePINVOKE. Whether
 * the wrapper owns the native object decides if Dispose or the finalizer deletes it, and
 * swigRelease lets a caller take that duty over. Methods that pass strings check for an exception
 * queued by the native side and throw it here; the others return the native result unchecked.
 */
namespace DnsFirewall.DriverBridge.Interop {

using System;
using System.Runtime.InteropServices;

public class DnsFilterController : IDisposable {
  /// <summary>
  /// Native pointer held with this instance as wrapper, so the object stays reachable for the
  /// length of each native call; it becomes IntPtr.Zero after disposal.
  /// </summary>
  private HandleRef swigCPtr;
  /// <summary>
  /// True when this wrapper must delete the native object; it is cleared before any delete or
  /// release, so the delete happens at most once.
  /// </summary>
  protected bool swigCMemOwn;

  /// <summary>
  /// Pass cMemoryOwn false for a pointer whose lifetime is kept elsewhere; disposal then only
  /// forgets the pointer.
  /// </summary>
  internal DnsFilterController(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  /// <summary>
  /// A null wrapper maps to a zero pointer instead of throwing.
  /// </summary>
  internal static HandleRef getCPtr(DnsFilterController obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  /// <summary>
  /// Clears swigCMemOwn before Dispose, so Dispose only zeroes the handle without deleting, and the
  /// returned pointer stays valid for the caller who now owns it. Throws if this wrapper never
  /// owned the memory.
  /// </summary>
  internal static HandleRef swigRelease(DnsFilterController obj) {
    if (obj != null) {
      if (!obj.swigCMemOwn)
        throw new ApplicationException("Cannot release ownership as memory is not owned");
      HandleRef ptr = obj.swigCPtr;
      obj.swigCMemOwn = false;
      obj.Dispose();
      return ptr;
    } else {
      return new HandleRef(null, IntPtr.Zero);
    }
  }

  /// <summary>
  /// Runs the same cleanup for wrappers never disposed, so an owned native object is still deleted.
  /// </summary>
  ~DnsFilterController() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    global::System.GC.SuppressFinalize(this);
  }

  /// <summary>
  /// The lock and the zero-handle check make repeated or concurrent calls harmless: the first
  /// deletes (if owned) and zeroes the handle, later ones find IntPtr.Zero and skip. The disposing
  /// flag is not read.
  /// </summary>
  protected virtual void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          DnsFirewallDriverBridgePINVOKE.delete_DnsFilterController(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  /// <summary>
  /// Allocates a new native controller and owns it, so disposing this instance deletes it.
  /// </summary>
  public DnsFilterController() : this(DnsFirewallDriverBridgePINVOKE.new_DnsFilterController(), true) {
  }

  /// <summary>
  /// If the native side queued an exception while handling the call, it is thrown here and the flag
  /// is never returned.
  /// </summary>
  public bool SetResolverEndpoint(string ip, ushort port) {
    bool ret = DnsFirewallDriverBridgePINVOKE.DnsFilterController_SetResolverEndpoint(swigCPtr, ip, port);
    if (DnsFirewallDriverBridgePINVOKE.SWIGPendingException.Pending) throw DnsFirewallDriverBridgePINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  public void SetDriverServiceName(string name) {
    DnsFirewallDriverBridgePINVOKE.DnsFilterController_SetDriverServiceName(swigCPtr, name);
    if (DnsFirewallDriverBridgePINVOKE.SWIGPendingException.Pending) throw DnsFirewallDriverBridgePINVOKE.SWIGPendingException.Retrieve();
  }

  public void SetDriverDevicePath(string path) {
    DnsFirewallDriverBridgePINVOKE.DnsFilterController_SetDriverDevicePath(swigCPtr, path);
    if (DnsFirewallDriverBridgePINVOKE.SWIGPendingException.Pending) throw DnsFirewallDriverBridgePINVOKE.SWIGPendingException.Retrieve();
  }

  /// <summary>
  /// Unlike the string setters, this one makes no pending-exception check.
  /// </summary>
  public void SetThreadCount(int count) {
    DnsFirewallDriverBridgePINVOKE.DnsFilterController_SetThreadCount(swigCPtr, count);
  }

  public void SetLogDirectory(string dir) {
    DnsFirewallDriverBridgePINVOKE.DnsFilterController_SetLogDirectory(swigCPtr, dir);
    if (DnsFirewallDriverBridgePINVOKE.SWIGPendingException.Pending) throw DnsFirewallDriverBridgePINVOKE.SWIGPendingException.Retrieve();
  }

  public void SetSyntheticMode(bool enabled) {
    DnsFirewallDriverBridgePINVOKE.DnsFilterController_SetSyntheticMode(swigCPtr, enabled);
  }

  public void SetUseSidecarResolver(bool enabled) {
    DnsFirewallDriverBridgePINVOKE.DnsFilterController_SetUseSidecarResolver(swigCPtr, enabled);
  }

  public bool Start() {
    bool ret = DnsFirewallDriverBridgePINVOKE.DnsFilterController_Start(swigCPtr);
    return ret;
  }

  public void Stop() {
    DnsFirewallDriverBridgePINVOKE.DnsFilterController_Stop(swigCPtr);
  }

  public bool IsRunning() {
    bool ret = DnsFirewallDriverBridgePINVOKE.DnsFilterController_IsRunning(swigCPtr);
    return ret;
  }

  public bool IsDriverInstalled() {
    bool ret = DnsFirewallDriverBridgePINVOKE.DnsFilterController_IsDriverInstalled(swigCPtr);
    return ret;
  }

  public DnsFilterStats GetStats() {
    // Each call wraps the returned pointer as owned, so every call yields a new DnsFilterStats
    // that the caller should dispose to free its native object.
    DnsFilterStats ret = new DnsFilterStats(DnsFirewallDriverBridgePINVOKE.DnsFilterController_GetStats(swigCPtr), true);
    return ret;
  }

  public void Heartbeat() {
    DnsFirewallDriverBridgePINVOKE.DnsFilterController_Heartbeat(swigCPtr);
  }

  public bool LoadResolver(string dllDir) {
    bool ret = DnsFirewallDriverBridgePINVOKE.DnsFilterController_LoadResolver(swigCPtr, dllDir);
    if (DnsFirewallDriverBridgePINVOKE.SWIGPendingException.Pending) throw DnsFirewallDriverBridgePINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  public bool InitResolver(string tomlPath, string logDir) {
    bool ret = DnsFirewallDriverBridgePINVOKE.DnsFilterController_InitResolver(swigCPtr, tomlPath, logDir);
    if (DnsFirewallDriverBridgePINVOKE.SWIGPendingException.Pending) throw DnsFirewallDriverBridgePINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  public bool ReloadResolver(string tomlPath) {
    bool ret = DnsFirewallDriverBridgePINVOKE.DnsFilterController_ReloadResolver(swigCPtr, tomlPath);
    if (DnsFirewallDriverBridgePINVOKE.SWIGPendingException.Pending) throw DnsFirewallDriverBridgePINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  public void UnloadResolver() {
    DnsFirewallDriverBridgePINVOKE.DnsFilterController_UnloadResolver(swigCPtr);
  }

  public bool IsResolverReady() {
    bool ret = DnsFirewallDriverBridgePINVOKE.DnsFilterController_IsResolverReady(swigCPtr);
    return ret;
  }

  public string GetResolverVersion() {
    string ret = DnsFirewallDriverBridgePINVOKE.DnsFilterController_GetResolverVersion(swigCPtr);
    return ret;
  }

  public void BeginRuleUpdate() {
    DnsFirewallDriverBridgePINVOKE.DnsFilterController_BeginRuleUpdate(swigCPtr);
  }

  /// <summary>
  /// match and action pass through unchanged as ints; this wrapper applies no range check to them.
  /// </summary>
  public bool AddRule(string pattern, int match, int action, string via, string source) {
    bool ret = DnsFirewallDriverBridgePINVOKE.DnsFilterController_AddRule(swigCPtr, pattern, match, action, via, source);
    if (DnsFirewallDriverBridgePINVOKE.SWIGPendingException.Pending) throw DnsFirewallDriverBridgePINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  public bool CommitRuleUpdate() {
    bool ret = DnsFirewallDriverBridgePINVOKE.DnsFilterController_CommitRuleUpdate(swigCPtr);
    return ret;
  }

  public void ClearRules() {
    DnsFirewallDriverBridgePINVOKE.DnsFilterController_ClearRules(swigCPtr);
  }

  public int GetRuleCount() {
    int ret = DnsFirewallDriverBridgePINVOKE.DnsFilterController_GetRuleCount(swigCPtr);
    return ret;
  }

  public void SetBypassAllMode(bool enabled) {
    DnsFirewallDriverBridgePINVOKE.DnsFilterController_SetBypassAllMode(swigCPtr, enabled);
  }
}

}
