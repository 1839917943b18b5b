/*
 * Shared JSON options whose encoder leaves Basic Latin and Cyrillic text unescaped, while other
 * non-ASCII characters are still escaped.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

namespace ZaldeTec.Core.Infrastructure.Helpers;
public static class JsonSerializerOptionsPresets
{
    public static JsonSerializerOptions CyrillicAllowedEncoder { get; } = new()
    {
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.BasicLatin, UnicodeRanges.Cyrillic),
    };
}
