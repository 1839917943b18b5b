using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Models.DataConfigsAdditional.ConditionalFormats.Abstract;
using ZaldeTec.Models.DataConfigsAdditional.ConditionalFormattingRules;
using ZaldeTec.Models.DataConfigsAdditional.ReferenceLines;
using ZaldeTec.ViewModels.Application;
namespace ZaldeTec.Models.DataConfigsAdditional.ConditionalFormats;

/// <summary>
/// Conditional format attached to line settings. It has no target field, unlike the dashboard item
/// format.
/// </summary>
public sealed class LineSettingsConditionalFormat : ConditionalFormat, IExportable<LineSettingsConditionalFormatExportView>
{
	public LineSettings LineSettings { get; set; }
	public int LineSettingsId { get; set; }
	
	public ICollection<LineSettingsConditionalFormattingRule> Rules { get; set; }
	
	public LineSettingsConditionalFormatExportView Export(AutoMapper.IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.None)
	{
		var export = mapper.Map<LineSettingsConditionalFormatExportView>(this);

		// There is no null guard here, so Rules must be loaded or assigned before Export is
		// called.
		export.Rules = Rules
			.Select(s => s.Export(mapper, settings))
			.ToList();
		
		return export;
	}
}
