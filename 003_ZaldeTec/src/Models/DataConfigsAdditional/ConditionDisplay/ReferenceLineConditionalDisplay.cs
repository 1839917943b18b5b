/*
 * A conditional display that belongs to one reference line through ReferenceLineId. Export hands
 * the whole object to the caller's AutoMapper mapper, so the contents of the view depend on how
 * that mapper's map is configured.
 */
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Models.DataConfigsAdditional.ConditionDisplay.Abstract;
using ZaldeTec.Models.DataConfigsAdditional.ReferenceLines;
using ZaldeTec.ViewModels.Application;
namespace ZaldeTec.Models.DataConfigsAdditional.ConditionDisplay;

public sealed class ReferenceLineConditionalDisplay : ConditionalDisplay, IExportable<ReferenceLineConditionalDisplayExportView>
{
	public ReferenceLine ReferenceLine { get; set; }
	public int ReferenceLineId { get; set; }
	
	public ReferenceLineConditionalDisplayExportView Export(AutoMapper.IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.None)
	{
		return mapper.Map<ReferenceLineConditionalDisplayExportView>(this);
	}
}
