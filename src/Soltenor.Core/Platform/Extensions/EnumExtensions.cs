/*
 * Converts enum values to and from int; ToEnum does not check that the value is defined.
 */
namespace Soltenor.Core.Platform.Extensions;

public static class EnumExtensions
{
    public static int ToInt<T>(this T value) where T : Enum
    {
        return Convert.ToInt32(value);
    }

    public static T ToEnum<T>(this int value) where T : Enum
    {
        return (T)Enum.ToObject(typeof(T), value);
    }
}
