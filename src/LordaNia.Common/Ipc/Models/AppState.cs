/*
 * Models application states as an enum-like closed set of nested records. Each state converts to
 * and from its type name through one static map, which both StateToString and FromString read.
 */
namespace LordaNia.Common.Ipc.Models;

using System;
using System.Linq;
using System.Collections.Generic;

public abstract record AppState {
    /// <summary>
    /// Keys are fresh instances, and lookups still match because records without fields compare
    /// equal by runtime type. The abstract error group has no entry; only its three subtypes do.
    /// </summary>
    private static readonly Dictionary<AppState, string> StateToStringMap = new() {
        {new Unknown(), nameof(Unknown)},
        {new Loading(), nameof(Loading)},
        {new NotProtected(), nameof(NotProtected)},
        {new Connecting(), nameof(Connecting)},
        {new ProtectedByApp(), nameof(ProtectedByApp)},
        {new Disconnecting(), nameof(Disconnecting)},
        {new NotProtectedDueToError.CoreServiceNotRunning(), nameof(NotProtectedDueToError.CoreServiceNotRunning)},
        {new NotProtectedDueToError.MissingServiceFiles(), nameof(NotProtectedDueToError.MissingServiceFiles)},
        {new NotProtectedDueToError.NotRunningAsAdmin(), nameof(NotProtectedDueToError.NotRunningAsAdmin)}
    };

    /// <summary>
    /// Private, so only types nested here can derive.
    /// </summary>
    private AppState() {
    }

    public static string StateToString(AppState state) {
        return StateToStringMap.TryGetValue(state, out var value) ? value : "Unknown";
    }

    public static AppState FromString(string state) {
        // An unmatched name yields a default pair whose Key is null, so the ?? throws.
        return StateToStringMap.FirstOrDefault(x => x.Value == state).Key
            ?? throw new ArgumentException($"Unknown AppState string: {state}");
    }

    #region Enum values

    public record Unknown : AppState;

    public record Loading : AppState;

    public record NotProtected : AppState;

    public record Connecting : AppState;

    public record ProtectedByApp : AppState;

    public record Disconnecting : AppState;

    public abstract record NotProtectedDueToError : AppState {
        public record CoreServiceNotRunning : NotProtectedDueToError;
        public record MissingServiceFiles : NotProtectedDueToError;
        public record NotRunningAsAdmin : NotProtectedDueToError;
    }

    #endregion
}
