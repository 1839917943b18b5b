/*
 * Wraps any single value, null included, in a new one-element array.
 */
namespace ZaldeTec.Core.Infrastructure.Extensions;

public static class ArrayExtensions
{
    public static T[] ToArraySingleElement<T>(this T element)
    {
        return new T[] { element };
    }
}
