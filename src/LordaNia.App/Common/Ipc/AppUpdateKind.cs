/*
 * Classifies a version check result as up to date, soft update or hard update.
 */
namespace LordaNia.App.Common.Ipc;

public enum AppUpdateKind
{
    UpToDate,
    SoftUpdate,
    HardUpdate
}
