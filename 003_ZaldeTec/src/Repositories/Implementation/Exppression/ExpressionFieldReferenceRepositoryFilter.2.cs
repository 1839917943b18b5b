/*
 * Describes which expression-field links to read: an optional filter on each key, plus application
 * ids that the repository turns into expression ids before it queries.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities.DataConfigs;

namespace ZaldeTec.Repositories.Implementation.Exppression;

public sealed record ExpressionFieldReferenceRepositoryFilter : IQueryFilter<ExpressionFieldReference>
{
    public PropertyFilter<int>? ExpressionId { get; set; }
    public PropertyFilter<int>? DataSetFieldId { get; set; }

    public int[]? ApplicationIds { get; set; }

    /// <summary>
    /// Only the two key filters become predicates; ApplicationIds adds none here.
    /// </summary>
    public IEnumerable<Expression<Func<ExpressionFieldReference, bool>>> GetFilters()
    {
        return this.Bind(db =>
        {
            db.Add(DataSetFieldId, x => x.DataSetFieldId);
            db.Add(ExpressionId, x => x.ExpressionId);
        });
    }
}
