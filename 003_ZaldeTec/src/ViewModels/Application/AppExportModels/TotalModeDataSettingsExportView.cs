using System.Text.Json.Serialization;
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigsAdditional.DashboardItemDataSettings;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

/// <summary>
/// Export shape of a widget's totals mode setting. DashboardItemId is the widget of the owning data
/// settings; the ids are the exporting server's ids, which the importer maps to the new ones.
/// </summary>
public sealed class TotalModeDataSettingsExportView : IImportable<TotalModeDataSettings>
{
    [JsonPropertyName("dashboardItemId")]
    public int DashboardItemId { get; set; }

    [JsonPropertyName("dashboardItemFieldId")]
    public int? DashboardItemFieldId { get; set; }

    [JsonPropertyName("modeType")]
    public TotalsModeType ModeType { get; set; }

    [JsonPropertyName("totalMode")]
    public TotalsMode TotalMode { get; set; }

    public TotalModeDataSettings Import(IMapper mapper)
    {
        return new TotalModeDataSettings
        {
            DashboardItemDataSettings = new DashboardItemDataSettings { DashboardItemId = DashboardItemId },
            DashboardItemFieldId = DashboardItemFieldId,
            ModeType = ModeType,
            TotalMode = TotalMode
        };
    }
}
