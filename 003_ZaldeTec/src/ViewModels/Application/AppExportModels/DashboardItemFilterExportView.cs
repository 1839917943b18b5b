/*
 * Export form of a dashboard item filter. It links the item to a dimension filter by FilterId and
 * also carries that filter in full, so Import gives AutoMapper both the id and the nested
 * DimensionFilterExportView to build a DashboardItemFilter.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigsAdditional.Filters;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

public sealed class DashboardItemFilterExportView : IImportable<DashboardItemFilter>
{
    [System.ComponentModel.DataAnnotations.Required]

    [JsonPropertyName("id")]
    public int Id { get; set; }

    [System.ComponentModel.DataAnnotations.Required]

    [JsonPropertyName("filterId")]
    public int FilterId { get; set; }

    [System.ComponentModel.DataAnnotations.Required]

    [JsonPropertyName("filter")]
    public DimensionFilterExportView Filter { get; set; }

    public DashboardItemFilter Import(IMapper mapper)
    {
        return mapper.Map<DashboardItemFilter>(this);
    }
}
