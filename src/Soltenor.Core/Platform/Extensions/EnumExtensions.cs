namespace Soltenor.Core.Platform.Extensions;

public static class EnumExtensions
{
    public static int ToInt<T>(this T logLevel) where T : Enum
    {
        return Convert.ToInt32(logLevel);
    }

    public static T ToEnum<T>(this int value) where T : Enum
    {
        return (T)Enum.ToObject(typeof(T), value);
    }
}
