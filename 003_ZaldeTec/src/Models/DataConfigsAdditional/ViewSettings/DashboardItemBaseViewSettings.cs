/*
 * Keeps the common view settings of a dashboard item: X and Y, width, height, ZIndex and an
 * Explorations JSON document. The other view settings refer to it by id, and it exports through
 * AutoMapper.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Models.DataConfigsAdditional.ViewSettings;

public class DashboardItemBaseViewSettings : IExportable<DashboardItemBaseViewSettingsExportView>
{
    [Key]
    public int Id { get; set; }

    public int DashboardItemId { get; set; }

    public DashboardItem DashboardItem { get; set; }

    public int X { get; set; }

    public int Y { get; set; }

    public int Width { get; set; }

    public int Height { get; set; }

    public int ZIndex { get; set; }

    /// <summary>
    /// Kept as a parsed JsonDocument, so this class does not check its structure.
    /// </summary>
    public JsonDocument Explorations { get; set; }

    public DashboardItemBaseViewSettingsExportView Export(IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.None)
    {
        // Output follows the map configuration only.
        return mapper.Map<DashboardItemBaseViewSettingsExportView>(this);
    }
}
