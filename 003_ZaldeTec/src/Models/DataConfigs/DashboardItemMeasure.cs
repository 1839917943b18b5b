using AutoMapper;
using ZaldeTec.Core.Enums.DataConfigs;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Models.DataConfigs;
using ZaldeTec.ViewModels.Application;
namespace ZaldeTec.Models.DataConfigs;

/// <summary>
/// A measure of a dashboard item, optionally defined by a formula expression.
/// </summary>
public sealed class DashboardItemMeasure : IExportable<DashboardItemMeasureExportView>
{
	public int Id { get; set; }
	
	public int? ExpressionId { get; set; }
	public Expression? Expression { get; set; }
	
	public MeasureType MeasureType { get; set; }

	public DashboardItemMeasureExportView Export(IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.None)
	{
		var exportView = mapper.Map<DashboardItemMeasureExportView>(this);
		
		// With no expression, the view keeps whatever the profile set for Expression.
		if (Expression != null)
		{
			exportView.Expression = Expression.Export(mapper, settings);
		}
		
		return exportView;
	}
}
