/*
 * Describes optional criteria for querying DimensionFilter entities, binding the filter id and
 * data set field id to predicate expressions over the entity's Id and DataSetFieldId.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities.DataConfigsAdditional.Filters;

namespace ZaldeTec.Repositories.Implementation.Filters;

public sealed record DimensionFiltersRepositoryModelFilter: IQueryFilter<DimensionFilter>
{
    public PropertyFilter<int> FilterId;

    public PropertyFilter<int> DataSetFieldId;

    public int? ApplicationId;

    public IEnumerable<Expression<Func<DimensionFilter, bool>>> GetFilters() =>
        this.Bind<DimensionFilter>(bindings =>
        {
            // FilterId is matched against the entity's primary Id, since the entity has no
            // property named FilterId.
            bindings.Add(FilterId, x => x.Id);
            bindings.Add(DataSetFieldId, x => x.DataSetFieldId);
        });
}
