using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Infrastructure.Mappers;
using ZaldeTec.ViewModels.Application;
namespace ZaldeTec.Models.DataConfigs;

/// <summary>
/// Links an expression to a dataset field it uses. Both foreign keys are required.
/// </summary>
public class ExpressionFieldReference : IExportable<ExpressionFieldReferenceExportView>
{
	public int Id { get; set; }
	
	public int ExpressionId { get; set; }
	public Expression Expression { get; set; }
	
	public int DataSetFieldId { get; set; }
	public DataSetField DataSetField { get; set; }
	
	public ExpressionFieldReferenceExportView Export(IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.None)
	{
		// Uses the MapToExpressionFieldReferenceExportView extension, not the AutoMapper profiles.
		return this.MapToExpressionFieldReferenceExportView();
	}
}
