/*
 * Mutable data source record used for JSON exchange. Params starts as an empty dictionary rather
 * than null.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums;
using ZaldeTec.ViewModels;

namespace ZaldeTec.DTOs.DatasourceDTOs;

public sealed record DatasourceDTO
{

    public int Id { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public int Category { get; set; }

    /// <summary>
    /// JSON uses the name dataSourceType instead of the property name; the value stays null when
    /// the type is absent.
    /// </summary>
    [JsonPropertyName("dataSourceType")] public DataSourceType? DataSourceTypeId { get; set; }

    public ResourceModifierViewModel? AccessModifiers { get; set; }

    public Dictionary<string, string> Params { get; set; }

    public DatasourceDTO()
    {
        Params = new Dictionary<string, string>();
    }
}
