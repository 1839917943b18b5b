using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Infrastructure.Mappers;
using ZaldeTec.ViewModels.Application;
namespace ZaldeTec.Models.DataConfigs;

public sealed class Expression : IExportable<ExpressionExportView>
{
	public int Id { get; set; }
	
	public string? Title { get; set; }
	public string FormulaText { get; set; }
	
	public IEnumerable<ExpressionFieldReference> FieldReferences { get; set; }
	public bool IsSqlMode { get; set; }
	
	public ExpressionApplicationReference? ApplicationReference { get; set; }
	
	/// <summary>
	/// Copies the expression for saving as a new row. Ids are ignored, so the copy and its
	/// references get fresh keys.
	/// </summary>
	public Expression Clone()
	{
		var config = new MapperConfiguration(cfg =>
		{
			cfg.CreateMap<Expression, Expression>()
				.ForMember(x => x.Id, opt => opt.Ignore())
				.ForMember(x => x.FieldReferences, opt => opt.Ignore());

			// FieldReferences is skipped in the top-level map and mapped here, so each copied
			// reference also loses its Id.
			cfg.CreateMap<ExpressionFieldReference, ExpressionFieldReference>()
				.ForMember(x => x.Id, opt => opt.Ignore());
		});
		var mapper = new Mapper(config);
		
		var newExpression = mapper.Map<Expression>(this);
		newExpression.FieldReferences = mapper.Map<IEnumerable<ExpressionFieldReference>>(FieldReferences);
		return newExpression;
	}

	public ExpressionExportView Export(IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.None)
	{
		// Uses the MapToExpressionExportView extension, not the AutoMapper profiles.
		var expression = this.MapToExpressionExportView();

		// A null FieldReferences stays null in the view, because the null-conditional operator
		// skips the whole chain.
		expression.FieldReferences = FieldReferences
			?.Select(x => x.Export(mapper, settings))
			.ToList();

		return expression;
	}
}
