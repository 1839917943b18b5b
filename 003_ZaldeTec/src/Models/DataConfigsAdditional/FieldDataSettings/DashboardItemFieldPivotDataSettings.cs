/*
 * Pivot-specific field data settings: a sort referenced by SortId, whether the settings apply to
 * rows or columns, an optional key, and a column stack. Export maps all of these through the
 * caller's mapper.
 */
using System.ComponentModel.DataAnnotations.Schema;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Models.DataConfigsAdditional.FieldDataSettings;

public sealed class DashboardItemFieldPivotDataSettings : DashboardItemFieldBaseDataSettings, IExportable<DashboardItemPivotDataSettingsExportView>
{
	public int SortId { get; set; }
	
	public DashboardItemSort Sort { get; set; }
	
	public RowOrColumnType ApplyFor { get; set; }
	
	public string? Key { get; set; }

	/// <summary>
	/// The column stack is stored as a jsonb array of strings and may be null.
	/// </summary>
	[Column(TypeName = "jsonb")]
	public List<string>? SortingColumnStack { get; set; }
	
	public DashboardItemPivotDataSettingsExportView Export(AutoMapper.IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.None)
	{
		return mapper.Map<DashboardItemPivotDataSettingsExportView>(this);
	}
}
