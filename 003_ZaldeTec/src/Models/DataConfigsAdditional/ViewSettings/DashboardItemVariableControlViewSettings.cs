/*
 * Variable control view settings tie a base view settings row to an expression, and export through
 * AutoMapper.
 */
using System.ComponentModel.DataAnnotations;
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Models.DataConfigsAdditional.ViewSettings;

public class DashboardItemVariableControlViewSettings : IExportable<DashboardItemVariableControlViewSettingsExportView>
{
    [Key]
    public int Id { get; set; }

    public int DashboardItemBaseViewSettingsId { get; set; }

    public DashboardItemBaseViewSettings DashboardItemBaseViewSettings { get; set; }

    /// <summary>
    /// Non-nullable, so every variable control setting refers to an expression, unlike the nullable
    /// ExpressionId in CustomValuesConfig.
    /// </summary>
    public int ExpressionId { get; set; }

    public Expression Expression { get; set; }

    public DashboardItemVariableControlViewSettingsExportView Export(IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.None)
    {
        // The map configuration decides the output.
        return mapper.Map<DashboardItemVariableControlViewSettingsExportView>(this);
    }
}
