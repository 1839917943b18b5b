/*
 * Holds the optional criteria for querying expression-to-field links. GetFilters binds only
 * DataSetFieldId and ExpressionId to entity properties. ApplicationIds is read by the repository
 * to widen ExpressionId before querying.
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

    public IEnumerable<Expression<Func<ExpressionFieldReference, bool>>> GetFilters()
    {
        return this.Bind(bindings =>
        {
            bindings.Add(DataSetFieldId, x => x.DataSetFieldId);
            bindings.Add(ExpressionId, x => x.ExpressionId);
        });
    }
}
