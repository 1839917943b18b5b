/*
 * Generic resolver that returns a JsonDocument taken from the source by a selector the caller
 * supplies. When that value is missing, or its root is neither an object nor an array, it returns
 * an empty JSON object instead.
 */
using AutoMapper;
using System.Text.Json;

namespace ZaldeTec.Automapper.Resolvers;

public sealed class JsonSafeResolver<TSource> : IValueResolver<TSource, object, JsonDocument?>
{
    private readonly Func<TSource, JsonDocument?> _selector;

    public JsonSafeResolver(Func<TSource, JsonDocument?> selector)
    {
        _selector = selector;
    }

    public JsonDocument Resolve(TSource source, object destination, JsonDocument? destMember, ResolutionContext context)
    {
        var jsonDoc = _selector(source);

        var valueKind = jsonDoc?.RootElement.ValueKind;

        var isValidObjectOrArray =
            valueKind == JsonValueKind.Object || valueKind == JsonValueKind.Array;

        // For example, a document whose root is 42 or "text", or a null selector result, yields a
        // freshly parsed {}.
        return isValidObjectOrArray
            ? jsonDoc!
            : JsonDocument.Parse("{}");
    }
}
