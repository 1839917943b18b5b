/*
 * Byte-backed kind written to JSON by name; None is zero.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.Enums
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum RelationshipTypeUsedInModel : byte
    {
        None = 0,
        Raw = 1,
        Shadow = 2
    }
}
