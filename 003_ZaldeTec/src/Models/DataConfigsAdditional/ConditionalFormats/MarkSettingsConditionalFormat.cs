using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Models.DataConfigsAdditional.ConditionalFormats.Abstract;
using ZaldeTec.Models.DataConfigsAdditional.ConditionalFormattingRules;
using ZaldeTec.Models.DataConfigsAdditional.ReferenceLines;
using ZaldeTec.ViewModels.Application;
namespace ZaldeTec.Models.DataConfigsAdditional.ConditionalFormats;

/// <summary>
/// Conditional format attached to mark settings. It has no target field, unlike the dashboard item
/// format.
/// </summary>
public sealed class MarkSettingsConditionalFormat : ConditionalFormat, IExportable<MarkSettingsConditionalFormatExportView>
{
	public MarkSettings MarkSettings { get; set; }
	public int MarkSettingsId { get; set; }
	
	public ICollection<MarkSettingsConditionalFormattingRule> Rules { get; set; }
	
	public MarkSettingsConditionalFormatExportView Export(AutoMapper.IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.None)
	{
		var export = mapper.Map<MarkSettingsConditionalFormatExportView>(this);

		// There is no null guard here, so Rules must be loaded or assigned before Export is
		// called.
		export.Rules = Rules
			.Select(s => s.Export(mapper, settings))
			.ToList();
		
		return export;
	}
}
