/*
 * Button view settings hold nothing but a link to the item's base view settings, and export
 * through AutoMapper.
 */
using System.ComponentModel.DataAnnotations;
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Models.DataConfigsAdditional.ViewSettings;

public class DashboardItemButtonViewSettings : IExportable<DashboardItemButtonViewSettingsExportView>
{
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// Foreign key to the DashboardItemBaseViewSettings row these settings belong to.
    /// </summary>
    public int DashboardItemBaseViewSettingsId { get; set; }

    public DashboardItemBaseViewSettings DashboardItemBaseViewSettings { get; set; }

    public DashboardItemButtonViewSettingsExportView Export(IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.None)
    {
        return mapper.Map<DashboardItemButtonViewSettingsExportView>(this);
    }
}
