/*
 * Builds the query filter for data set transformations. The DataSetId filter is bound to the
 * entity's EtlTableId column, so a data set id is matched against that field.
 */
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities;
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;

namespace ZaldeTec.Repositories.Implementation.DataSet;

public sealed record DataSetTransformationRepositoryFilter : IQueryFilter<DataSetTransformation>
{
    public PropertyFilter<int> DataSetId { get; init; }

    public IEnumerable<Expression<Func<DataSetTransformation, bool>>> GetFilters()
        => this.Bind(bindings =>
        {
            bindings.Add(DataSetId, x => x.EtlTableId);
        });
}
