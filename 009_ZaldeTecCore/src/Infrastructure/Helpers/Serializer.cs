/*
 * Serializes any value to JSON with System.Text.Json, optionally indented and camel-cased.
 * Reference cycles are written as null instead of throwing, and property names keep their declared
 * casing unless camelCase is set.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.Infrastructure.Helpers;

public static class Serializer
{
    public static string Serialize<T>(this T input, bool pretty = false, bool camelCase = false)
    {
        var options = new JsonSerializerOptions
        {
            ReferenceHandler = ReferenceHandler.IgnoreCycles,
            WriteIndented = pretty,
            PropertyNamingPolicy = camelCase ? JsonNamingPolicy.CamelCase : null,
        };

        return JsonSerializer.Serialize(input, options);
    }
}
