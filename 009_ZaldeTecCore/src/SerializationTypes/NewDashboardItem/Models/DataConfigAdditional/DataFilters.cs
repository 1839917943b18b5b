/*
 * Describes one dashboard data filter: its category, filter type, join mode, values, id and title.
 * Enum properties are written to JSON as member names, and all of them are nullable.
 */
namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;

using Convertor;
using ZaldeTec.Core.Enums;
using Interface;
using System.Text.Json.Serialization;

public sealed record DataFilters : AbstractBaseDataConfigItemProperties,
    IDataFilter,
    ITitle,
    IIdProperty
{
    [property: JsonPropertyName("filterCategory"), JsonConverter(typeof(JsonStringEnumConverter))]
    public FilterCategory? FilterCategory { get; set; }

    /// <summary>
    /// The JSON name here is snake case (filter_type), unlike the camel-case names of the other
    /// properties.
    /// </summary>
    [property: JsonPropertyName("filter_type"), JsonConverter(typeof(JsonStringEnumConverter))]
    public FilterType? FilterType { get; set; }

    /// <summary>
    /// Values are read and written through NumberArrayToStringArrayJsonConverter instead of the
    /// default list handling.
    /// </summary>
    [property: JsonPropertyName("values"), JsonConverter(typeof(NumberArrayToStringArrayJsonConverter))]
    public List<string> Values { get; set; }

    [property: JsonConverter(typeof(JsonStringEnumConverter)), JsonPropertyName("join")]
    public JoinType? Join { get; set; }

    [property: JsonPropertyName("id")]
    public int? Id { get; set; }

    [property: JsonPropertyName("title")]
    public string Title { get; set; }
}
