using System.ComponentModel.DataAnnotations.Schema;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Models.DataConfigsAdditional.ConditionalFormats.Abstract;
using ZaldeTec.Models.DataConfigsAdditional.ConditionalFormattingRules;
using ZaldeTec.ViewModels.Application;
namespace ZaldeTec.Models.DataConfigsAdditional.ConditionalFormats;

public sealed class DashboardItemConditionalFormat : TargetRelatedConditionalFormat, IExportable<DashboardItemConditionalFormatExportView>
{
	public DashboardItem DashboardItem { get; set; }
	public int DashboardItemId { get; set; }

	public ICollection<DashboardItemConditionalFormattingRule> Rules { get; set; }
	
	/// <summary>
	/// Rules are exported one by one with the same settings, replacing whatever the profile put in
	/// them.
	/// </summary>
	public DashboardItemConditionalFormatExportView Export(AutoMapper.IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.None)
	{
		var export = mapper.Map<DashboardItemConditionalFormatExportView>(this);

		// A null Rules collection becomes an empty list, so the exported view always has a list.
		export.Rules = Rules?
			.Select(x => x.Export(mapper, settings))
			.ToList() ?? [];
		
		return export;
	}
}
