/*
 * Image view settings are linked to a base view settings row and keep an Uploads string. They
 * export through AutoMapper.
 */
using System.ComponentModel.DataAnnotations;
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Models.DataConfigsAdditional.ViewSettings;

public class DashboardItemImageViewSettings : IExportable<DashboardItemImageViewSettingsExportView>
{
    [Key]
    public int Id { get; set; }

    public int DashboardItemBaseViewSettingsId { get; set; }

    public DashboardItemBaseViewSettings DashboardItemBaseViewSettings { get; set; }

    /// <summary>
    /// MinLength(1) makes validation reject an empty string, while a null value passes this
    /// attribute.
    /// </summary>
    [MinLength(1)]
    public string Uploads { get; set; }

    public DashboardItemImageViewSettingsExportView Export(IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.None)
    {
        return mapper.Map<DashboardItemImageViewSettingsExportView>(this);
    }
}
