/*
 * Data source in export form, holding its type, category and parameters, with the data sets it
 * contains as nested export views. Import maps the whole tree through AutoMapper and then stamps
 * the creation date.
 */
using AutoMapper;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities;
using System.Text.Json.Serialization;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Models.Enums;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

public sealed class DataSourceExportView : IImportable<Database.Entities.DataSource>
{
    [System.ComponentModel.DataAnnotations.Required]

    [JsonPropertyName("id")]
    public int Id { get; set; }

    [System.ComponentModel.DataAnnotations.Required]

    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("description")]
    public string Description { get; set; }

    [JsonPropertyName("dataSourceType")]
    public DataSourceType DataSourceType { get; set; }

    [JsonPropertyName("dataSourceParameters")]
    public List<DataSourceParameterExportView> DataSourceParameters { get; set; }

    [JsonPropertyName("category")]
    public DataSourceCategory Category { get; set; }

    [JsonPropertyName("isDirect")]
    public bool? IsDirect { get; set; }

    /// <summary>
    /// These defaults apply when the JSON omits the keys: PowerBIExport for the access type and
    /// None for the creation restriction.
    /// </summary>
    [JsonPropertyName("accessDataType")]
    public AccessDataType AccessDataType { get; set; } = AccessDataType.PowerBIExport;

    [JsonPropertyName("datasetCreationRestriction")]
    public DatasetCreationRestriction DatasetCreationRestriction { get; set; } = DatasetCreationRestriction.None;

    [System.ComponentModel.DataAnnotations.Required]

    [JsonPropertyName("dataSet")]
    public List<DataSetExportView> DataSetViews { get; set; }

    public Database.Entities.DataSource Import(IMapper mapper)
    {
        var model = mapper.Map<Database.Entities.DataSource>(this);
        // Set after mapping, so whatever the mapping put in CreateDate is replaced with the
        // current UTC time of the import.
        model.CreateDate = DateTime.UtcNow;
        return model;
    }
}
