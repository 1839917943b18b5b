/*
 * Stores formula text together with the data-set fields it references and an optional application
 * reference. Clone produces a copy that has no database ids.
 */
using AutoMapper;
namespace ZaldeTec.Database.Entities.DataConfigs;

public sealed class Expression
{
	public int Id { get; set; }
	
	public string? Title { get; set; }
	public string FormulaText { get; set; }
	
	public IEnumerable<ExpressionFieldReference> FieldReferences { get; set; }
	public bool IsSqlMode { get; set; }
	
	public ExpressionApplicationReference? ApplicationReference { get; set; }
	
	/// <summary>
	/// Builds a new AutoMapper configuration on each call. Ids are ignored, so the saved copy gets
	/// new keys. Field references are mapped separately, also without their ids.
	/// </summary>
	public Expression Clone()
	{
		var config = new MapperConfiguration(cfg =>
		{
			cfg.CreateMap<Expression, Expression>()
				.ForMember(x => x.Id, opt => opt.Ignore())
				.ForMember(x => x.FieldReferences, opt => opt.Ignore());

			cfg.CreateMap<ExpressionFieldReference, ExpressionFieldReference>()
				.ForMember(x => x.Id, opt => opt.Ignore());
		});
		var mapper = new Mapper(config);
		
		var newExpression = mapper.Map<Expression>(this);
		newExpression.FieldReferences = mapper.Map<IEnumerable<ExpressionFieldReference>>(FieldReferences);
		return newExpression;
	}
}
