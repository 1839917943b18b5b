/*
 * A byte-sized relationship kind that the JSON converter writes by member name rather than by
 * number.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.Enums;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RelationshipTypeUsedInModel : byte
{
    None = 0,
    Raw = 1,
    Shadow = 2
}
