/*
 * Passes through a JsonDocument picked from the source by a selector, but only when its root is a
 * JSON object or array.
 */
using AutoMapper;
using System.Text.Json;

namespace ZaldeTec.Automapper.Resolvers;

public sealed class JsonSafeResolver<TSource> : IValueResolver<TSource, object, JsonDocument>
{
    private readonly Func<TSource, JsonDocument> _selector;

    public JsonSafeResolver(Func<TSource, JsonDocument> selector)
    {
        _selector = selector;
    }

    public JsonDocument Resolve(TSource source, object destination, JsonDocument destMember, ResolutionContext context)
    {
        var doc = _selector(source);
        // A null document is replaced by a new empty-object document. So is a document whose root
        // is a scalar, such as a string, number or JSON null.
        return doc?.RootElement.ValueKind is JsonValueKind.Object or JsonValueKind.Array
            ? doc
            : JsonDocument.Parse("{}");
    }
}
