/*
 * Filters data set transformation records by data set. The DataSetId filter is bound to the
 * entity's EtlTableId column.
 */
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Models;
using System.Linq.Expressions;

using ZaldeTec.Core.Extensions;

namespace ZaldeTec.Repositories.Implementation.DataSet
{
    public sealed record DataSetTransformationRepositoryFilter : IQueryFilter<Models.DataSetTransformation>
    {
        public PropertyFilter<int> DataSetId { get; init; }

        public IEnumerable<Expression<Func<Models.DataSetTransformation, bool>>> GetFilters()
        {
            return this.Bind(bindings =>
            {
                // A data set id is compared against EtlTableId, not against a column named
                // DataSetId.
                bindings.Add(DataSetId, x => x.EtlTableId);
            });
        }
    }
}
