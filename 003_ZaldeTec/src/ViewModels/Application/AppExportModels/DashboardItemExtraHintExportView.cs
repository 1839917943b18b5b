/*
 * Export form of a dashboard item's extra hint, made of a key and an order. Import reads it
 * through IImportable and turns it into a DashboardItemExtraHint entity with AutoMapper.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigsAdditional;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

public sealed class DashboardItemExtraHintExportView : IImportable<DashboardItemExtraHint>
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("key")]
    public string? Key { get; set; }

    [JsonPropertyName("order")]
    public int Order { get; set; }


    public DashboardItemExtraHint Import(IMapper mapper)
    {
        return mapper.Map<DashboardItemExtraHint>(this);
    }

}
