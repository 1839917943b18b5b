using System.Text.Json.Serialization;
using AutoMapper;
using ZaldeTec.Core.Enums.DataConfigsAdditional;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigsAdditional;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

/// <summary>
/// Export shape of a widget's custom values config. ExpressionId is -1 when the custom value is a
/// constant (then Expression is null). Import keeps the old ids; the importer maps them.
/// </summary>
public sealed class CustomValuesConfigExportView : IImportable<CustomValuesConfig>
{
    [JsonPropertyName("dashboardItemId")]
    public int DashboardItemId { get; set; }

    [JsonPropertyName("expressionId")]
    public int ExpressionId { get; set; }

    [JsonPropertyName("expression")]
    public ExpressionExportView? Expression { get; set; }

    [JsonPropertyName("type")]
    public CustomValuesConfigType Type { get; set; }

    public CustomValuesConfig Import(IMapper mapper)
    {
        return new CustomValuesConfig
        {
            DashboardItemId = DashboardItemId,
            ExpressionId = ExpressionId < 0 ? null : ExpressionId,
            Expression = Expression?.Import(mapper),
            Type = Type
        };
    }
}
