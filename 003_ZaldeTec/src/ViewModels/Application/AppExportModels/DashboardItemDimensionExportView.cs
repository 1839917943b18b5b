using System.Text.Json.Serialization;
using AutoMapper;
using ZaldeTec.Core.Enums.DataConfigs;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigs;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

/// <summary>
/// Export shape of a widget field's dimension: its data set field and dimension type.
/// </summary>
public sealed class DashboardItemDimensionExportView : IImportable<DashboardItemDimension>
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("dataSetFieldId")]
    public int? DataSetFieldId { get; set; }

    [JsonPropertyName("dimensionType")]
    public DimensionType DimensionType { get; set; }

    public DashboardItemDimension Import(IMapper mapper)
    {
        return mapper.Map<DashboardItemDimension>(this);
    }
}
