namespace LordaNia.App.Common.Ipc;

/// <summary>The service's app-version verdict, with the newest recommended version on a soft update.</summary>
public sealed record AppVersionInfo(AppUpdateKind Kind, string? RecommendedVersion);
