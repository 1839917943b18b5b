/*
 * One filter condition, not mapped as its own entity and kept inside jsonb columns, with an
 * attribute, a filter type, values and an optional join.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums;

namespace ZaldeTec.Database.Entities;

[NotMapped]
public sealed class SecurityFilter
{
#nullable disable
    public string Attribute { get; set; }

    /// <summary>
    /// Both enums are written to JSON as their names rather than as numbers.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public FilterType FilterType { get; set; }

    public List<string> Values { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public FilterJoinType? Join { get; set; }

    public override string ToString()
    {
        // A null list prints as the word null, while an empty one prints nothing; values a and b
        // print as a,b.
        var values = Values == null ? "null" : string.Join(',', Values);
        return $"Attribute:{Attribute}, FilterType: {FilterType}, Join: {Join}, Values: {values}";
    }
}
