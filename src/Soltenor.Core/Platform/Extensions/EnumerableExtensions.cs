/*
 * Runs an action on each item of a sequence in order, after null checks on both arguments.
 */
namespace Soltenor.Core.Platform.Extensions;

public static class EnumerableExtensions
{
    public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(action);
        
        foreach (T item in items)
        {
            action(item);
        }
    }
}
