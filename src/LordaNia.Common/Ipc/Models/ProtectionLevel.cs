/*
 * Defines three protection levels, with explicit integer values zero through two.
 */
namespace LordaNia.Common.Ipc.Models;

public enum ProtectionLevel
{
    Protected = 0,
    Family = 1,
    Off = 2
};
