/*
 * Holds the criteria for querying expression entities and turns the title and id filters into
 * predicate expressions through GetFilters.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities.DataConfigs;
using Expression = ZaldeTec.Database.Entities.DataConfigs.Expression;

namespace ZaldeTec.Repositories.Implementation.Exppression;

public sealed record ExpressionRepositoryFilter : IQueryFilter<Expression>
{
    public PropertyFilter<int> ExpressionId { get; set; }
    public StringFilter Title { get; set; }
    
    public int? ApplicationId { get; set; }
    
    public IEnumerable<Expression<Func<Expression, bool>>> GetFilters()
    {
        // Each binding pairs a filter property with the entity member it is matched against.
        return this.Bind<Expression>(bindings =>
        {
            bindings.Add(Title, x => x.Title);
            bindings.Add(ExpressionId, x => x.Id);
        });
    }
}
