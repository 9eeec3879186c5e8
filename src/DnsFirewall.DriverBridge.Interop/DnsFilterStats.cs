/*
 * Exposes a native statistics record as a managed object whose properties read and write the
 * native fields through the held pointer. Nothing is cached on the managed side, so each getter is
 * a native call returning what the record holds at that moment. Lifetime follows the controller's
 * ownership rules: an owning instance deletes the record on Dispose or finalization, and
 * swigRelease hands that duty to the caller.
 */
namespace DnsFirewall.DriverBridge.Interop {

using System;
using System.Runtime.InteropServices;

public class DnsFilterStats : IDisposable {
  /// <summary>
  /// Pointer to the native record; set to IntPtr.Zero once disposed, after which property calls
  /// pass a zero handle.
  /// </summary>
  private HandleRef swigCPtr;
  /// <summary>
  /// True when Dispose or the finalizer must delete the native record.
  /// </summary>
  protected bool swigCMemOwn;

  internal DnsFilterStats(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(DnsFilterStats obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  /// <summary>
  /// Ownership is cleared before Dispose, so the record survives and the returned pointer stays
  /// valid for its new owner; throws if this wrapper did not own it.
  /// </summary>
  internal static HandleRef swigRelease(DnsFilterStats obj) {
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

  ~DnsFilterStats() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    global::System.GC.SuppressFinalize(this);
  }

  /// <summary>
  /// The lock and zero-handle check make a second Dispose do nothing; the native delete runs only
  /// while swigCMemOwn is still true.
  /// </summary>
  protected virtual void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          DnsFirewallDriverBridgePINVOKE.delete_DnsFilterStats(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  /// <summary>
  /// Setters write the native field at once and validate nothing; getters always read it fresh.
  /// </summary>
  public bool EngineActive {
    set {
      DnsFirewallDriverBridgePINVOKE.DnsFilterStats_EngineActive_set(swigCPtr, value);
    } 
    get {
      bool ret = DnsFirewallDriverBridgePINVOKE.DnsFilterStats_EngineActive_get(swigCPtr);
      return ret;
    } 
  }

  /// <summary>
  /// The counters are long while PendingQueryCount and PendingIrpCount are int, so only the long
  /// ones hold values past int.MaxValue.
  /// </summary>
  public long QueriesIntercepted {
    set {
      DnsFirewallDriverBridgePINVOKE.DnsFilterStats_QueriesIntercepted_set(swigCPtr, value);
    } 
    get {
      long ret = DnsFirewallDriverBridgePINVOKE.DnsFilterStats_QueriesIntercepted_get(swigCPtr);
      return ret;
    } 
  }

  public long ResponsesInjected {
    set {
      DnsFirewallDriverBridgePINVOKE.DnsFilterStats_ResponsesInjected_set(swigCPtr, value);
    } 
    get {
      long ret = DnsFirewallDriverBridgePINVOKE.DnsFilterStats_ResponsesInjected_get(swigCPtr);
      return ret;
    } 
  }

  public long QueriesTimedOut {
    set {
      DnsFirewallDriverBridgePINVOKE.DnsFilterStats_QueriesTimedOut_set(swigCPtr, value);
    } 
    get {
      long ret = DnsFirewallDriverBridgePINVOKE.DnsFilterStats_QueriesTimedOut_get(swigCPtr);
      return ret;
    } 
  }

  public long PacketsPermitted {
    set {
      DnsFirewallDriverBridgePINVOKE.DnsFilterStats_PacketsPermitted_set(swigCPtr, value);
    } 
    get {
      long ret = DnsFirewallDriverBridgePINVOKE.DnsFilterStats_PacketsPermitted_get(swigCPtr);
      return ret;
    } 
  }

  public int PendingQueryCount {
    set {
      DnsFirewallDriverBridgePINVOKE.DnsFilterStats_PendingQueryCount_set(swigCPtr, value);
    } 
    get {
      int ret = DnsFirewallDriverBridgePINVOKE.DnsFilterStats_PendingQueryCount_get(swigCPtr);
      return ret;
    } 
  }

  public int PendingIrpCount {
    set {
      DnsFirewallDriverBridgePINVOKE.DnsFilterStats_PendingIrpCount_set(swigCPtr, value);
    } 
    get {
      int ret = DnsFirewallDriverBridgePINVOKE.DnsFilterStats_PendingIrpCount_get(swigCPtr);
      return ret;
    } 
  }

  public long ResolveAttempts {
    set {
      DnsFirewallDriverBridgePINVOKE.DnsFilterStats_ResolveAttempts_set(swigCPtr, value);
    } 
    get {
      long ret = DnsFirewallDriverBridgePINVOKE.DnsFilterStats_ResolveAttempts_get(swigCPtr);
      return ret;
    } 
  }

  public long ResolveFailures {
    set {
      DnsFirewallDriverBridgePINVOKE.DnsFilterStats_ResolveFailures_set(swigCPtr, value);
    } 
    get {
      long ret = DnsFirewallDriverBridgePINVOKE.DnsFilterStats_ResolveFailures_get(swigCPtr);
      return ret;
    } 
  }

  /// <summary>
  /// A field of its own in the record: the wrapper derives nothing from ResolveFailures or
  /// ResolveAttempts.
  /// </summary>
  public long ConsecutiveResolveFailures {
    set {
      DnsFirewallDriverBridgePINVOKE.DnsFilterStats_ConsecutiveResolveFailures_set(swigCPtr, value);
    } 
    get {
      long ret = DnsFirewallDriverBridgePINVOKE.DnsFilterStats_ConsecutiveResolveFailures_get(swigCPtr);
      return ret;
    } 
  }

  public bool BypassModeActive {
    set {
      DnsFirewallDriverBridgePINVOKE.DnsFilterStats_BypassModeActive_set(swigCPtr, value);
    } 
    get {
      bool ret = DnsFirewallDriverBridgePINVOKE.DnsFilterStats_BypassModeActive_get(swigCPtr);
      return ret;
    } 
  }

  /// <summary>
  /// Like every property here, a setter changes the native record directly, so any code sharing its
  /// pointer sees the new value.
  /// </summary>
  public long PacketsPermittedBypass {
    set {
      DnsFirewallDriverBridgePINVOKE.DnsFilterStats_PacketsPermittedBypass_set(swigCPtr, value);
    } 
    get {
      long ret = DnsFirewallDriverBridgePINVOKE.DnsFilterStats_PacketsPermittedBypass_get(swigCPtr);
      return ret;
    } 
  }

  /// <summary>
  /// Allocates a new native record owned by this instance, apart from any record returned by
  /// GetStats.
  /// </summary>
  public DnsFilterStats() : this(DnsFirewallDriverBridgePINVOKE.new_DnsFilterStats(), true) {
  }
}

}
