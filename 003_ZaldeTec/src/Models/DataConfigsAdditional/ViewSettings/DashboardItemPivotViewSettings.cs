/*
 * Holds pivot view state for a dashboard item's base view settings: open columns and rows, an
 * index, maximum drill levels for columns and rows, and whether measures sit in rows. It exports
 * through AutoMapper.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Models.DataConfigsAdditional.ViewSettings;

public sealed class DashboardItemPivotViewSettings : IExportable<DashboardItemPivotViewSettingsExportView>
{
    [Key]
    public int Id { get; set; }

    public int DashboardItemBaseViewSettingsId { get; set; }

    public DashboardItemBaseViewSettings DashboardItemBaseViewSettings { get; set; }

    /// <summary>
    /// The nested list is stored as a single jsonb column.
    /// </summary>
    [Column(TypeName = "jsonb")]
    public List<List<string>> OpenColumns { get; set; }

    public List<string> OpenRows { get; set; }

    /// <summary>
    /// Starts at -1 on newly created objects, not at 0.
    /// </summary>
    public int Index { get; set; } = -1;

    public int MaxDrillLevelColumns { get; set; }

    public int MaxDrillLevelRows { get; set; }

    public bool MeasuresInRows { get; set; }

    public DashboardItemPivotViewSettingsExportView Export(IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.None)
    {
        return mapper.Map<DashboardItemPivotViewSettingsExportView>(this);
    }
}
