/*
 * Holds criteria for selecting DimensionFilter rows by id and by data set field id, and turns them
 * into predicate expressions.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Models.DataConfigsAdditional.Filters;
using System.Linq.Expressions;

namespace ZaldeTec.Repositories.Implementation.Filters;

public sealed record DimensionFiltersRepositoryModelFilter : IQueryFilter<DimensionFilter>
{
    public PropertyFilter<int> FilterId;
    public PropertyFilter<int> DataSetFieldId;

    /// <summary>
    /// Bind pairs FilterId with the entity Id and DataSetFieldId with the same-named foreign key.
    /// </summary>
    public IEnumerable<Expression<Func<DimensionFilter, bool>>> GetFilters() => (this as IQueryFilter<DimensionFilter>).Bind(bindings =>
    {
        bindings.Add(FilterId, x => x.Id);
        bindings.Add(DataSetFieldId, x => x.DataSetFieldId);
    });
}
