/*
 * Container view settings are linked to a base view settings row and hold a selected tab index and
 * a sort order. They export through AutoMapper.
 */
using System.ComponentModel.DataAnnotations;
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ViewSettings;

namespace ZaldeTec.Models.DataConfigsAdditional.ViewSettings;

public sealed class DashboardItemContainerViewSetting : IExportable<DashboardItemContainerViewSettingExportView>
{
    [Key]
    public int Id { get; set; }

    public int DashboardItemBaseViewSettingsId { get; set; }

    public DashboardItemBaseViewSettings DashboardItemBaseViewSettings { get; set; }

    /// <summary>
    /// Both Range attributes make data-annotation validation reject negative values, so validated
    /// objects keep SelectedTabIndex and SortOrder between 0 and int.MaxValue.
    /// </summary>
    [Range(0, int.MaxValue)]
    public int SelectedTabIndex { get; set; }

    [Range(0, int.MaxValue)]
    public int SortOrder { get; set; }

    public DashboardItemContainerViewSettingExportView Export(IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.None)
    {
        return mapper.Map<DashboardItemContainerViewSettingExportView>(this);
    }
}
