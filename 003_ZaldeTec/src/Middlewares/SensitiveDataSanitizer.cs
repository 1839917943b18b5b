using System.Text.Json;

namespace ZaldeTec.Middlewares;

/// <summary>
/// Masks secrets before request details go to the trace log: header and query values, and the
/// values of JSON body properties, whose names mark them as credentials.
/// </summary>
public static class SensitiveDataSanitizer
{
    private const string MASK = "***";

    /// <summary>
    /// Names that carry credentials as a whole (headers of the bearer token and cookies).
    /// </summary>
    private static readonly HashSet<string> SensitiveNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Authorization", "Proxy-Authorization", "Cookie", "Set-Cookie", "evvivio-auth"
    };

    /// <summary>
    /// Parts of a name that mark its value as a credential, e.g. "password", "newPassword",
    /// "refreshToken", "clientSecret".
    /// </summary>
    private static readonly string[] SensitiveNameParts = ["password", "secret", "token", "apikey", "api-key"];

    /// <summary>
    /// The value unchanged, or the mask when the name marks it as a credential.
    /// </summary>
    public static string SanitizeValue(string name, string value) =>
        IsSensitive(name) ? MASK : value;

    /// <summary>
    /// A new document with the values of credential properties masked at any depth. The given
    /// document is only read, so the caller may dispose it.
    /// </summary>
    public static JsonDocument SanitizeJson(JsonDocument document)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            Write(document.RootElement, writer);
        }

        return JsonDocument.Parse(stream.ToArray());
    }

    private static void Write(JsonElement element, Utf8JsonWriter writer)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                foreach (var property in element.EnumerateObject())
                {
                    writer.WritePropertyName(property.Name);
                    if (IsSensitive(property.Name) && property.Value.ValueKind != JsonValueKind.Null)
                        writer.WriteStringValue(MASK);
                    else
                        Write(property.Value, writer);
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in element.EnumerateArray())
                    Write(item, writer);
                writer.WriteEndArray();
                break;
            default:
                element.WriteTo(writer);
                break;
        }
    }

    private static bool IsSensitive(string name) =>
        !string.IsNullOrEmpty(name) &&
        (SensitiveNames.Contains(name) ||
         SensitiveNameParts.Any(part => name.Contains(part, StringComparison.OrdinalIgnoreCase)));
}
