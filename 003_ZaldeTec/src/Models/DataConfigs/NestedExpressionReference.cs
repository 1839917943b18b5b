using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.ViewModels.Application;
namespace ZaldeTec.Models.DataConfigs;

/// <summary>
/// Parent–child link between two expressions. Both ends are required.
/// </summary>
public class NestedExpressionReference : IExportable<NestedExpressionReferencesExportView>
{
	public int Id { get; set; }

	public int ParentId { get; set; }
	public Expression Parent { get; set; }
	
	public int ChildId { get; set; }
	public Expression Child { get; set; }
	
	/// <summary>
	/// Uses the AutoMapper profile. The view carries the link as far as that profile maps it.
	/// </summary>
	public NestedExpressionReferencesExportView Export(AutoMapper.IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.None)
	{
		return mapper.Map<NestedExpressionReferencesExportView>(this);
	}
}
