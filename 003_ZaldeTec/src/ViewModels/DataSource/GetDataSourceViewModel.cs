/*
 * Holds one data source's details for JSON transfer, such as its type, category, parameters, quote
 * symbol, access modifiers and errors.
 */
namespace ZaldeTec.ViewModels.DataSource;

using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Models.Enums;
using System.Collections.Generic;
using System.Text.Json.Serialization;

public sealed class GetDataSourceViewModel
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public DataSourceType DataSourceType { get; set; }
    public DataSourceCategory Category { get; set; }
    /// <summary>
    /// With System.Text.Json, this restriction is written as its enum name rather than a number,
    /// under the name "datasetCreationRestriction", and it is omitted entirely when null.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("datasetCreationRestriction")]
    public DatasetCreationRestriction? DatasetCreationRestriction { get; set; }
    public Dictionary<string, string> Params { get; set; }
    public char? QuoteSymbol { get; set; }
    public ResourceModifierViewModel AccessModifiers { get; set; }
    public List<string> Errors { get; set; }
}
