using System.Text.Json.Serialization;
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigsAdditional;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

/// <summary>
/// Export shape of a widget's drill state. Import keeps the old widget and field ids; the importer
/// maps them to the new ones.
/// </summary>
public sealed class DashboardItemDrillStateExportView : IImportable<DashboardItemDrillState>
{
    [JsonPropertyName("dashboardItemId")]
    public int DashboardItemId { get; set; }

    [JsonPropertyName("dashboardItemFieldId")]
    public int DashboardItemFieldId { get; set; }

    [JsonPropertyName("sortOrder")]
    public int SortOrder { get; set; }

    public DashboardItemDrillState Import(IMapper mapper)
    {
        return new DashboardItemDrillState
        {
            DashboardItemId = DashboardItemId,
            DashboardItemFieldId = DashboardItemFieldId,
            SortOrder = SortOrder
        };
    }
}
