using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Infrastructure.Mappers;
using ZaldeTec.ViewModels.Application;
namespace ZaldeTec.Models.DataConfigs;

/// <summary>
/// Links an expression to an application. IsVariable marks the link as a variable.
/// </summary>
public class ExpressionApplicationReference : IExportable<ExpressionApplicationReferenceExportView>
{
	public int Id { get; set; }
	
	public int ApplicationId { get; set; }
	public Application Application { get; set; }
	
	public int ExpressionId { get; set; }
	public Expression Expression { get; set; }
	
	public bool IsVariable { get; set; }
	
	public ExpressionApplicationReferenceExportView Export(IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.None)
	{
        // Uses the MapToExpressionApplicationReferenceExportView extension, not the AutoMapper
        // profiles.
        return this.MapToExpressionApplicationReferenceExportView();
	}
}
