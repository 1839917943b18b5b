/*
 * Filters data transfer jobs by ETL table and by job status. GetFilters binds each of the two
 * init-only property filters to the same-named column on DataTransferJobInfo, producing the
 * predicate expressions the repository passes to ApplyFilter.
 */
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using System.Linq.Expressions;

using ZaldeTec.Core.Extensions;

namespace ZaldeTec.Repositories.Implementation.DataSet
{
    public sealed record DataTransferJobInfoRepositoryFilter : IQueryFilter<DataTransferJobInfo>
    {
        public PropertyFilter<int> EtlTableId { get; init; }
        public PropertyFilter<DataTransferJobStatus> Status { get; init; }

        public IEnumerable<Expression<Func<DataTransferJobInfo, bool>>> GetFilters()
        {
            return this.Bind(bindings =>
            {
                bindings.Add(EtlTableId, x => x.EtlTableId);
                bindings.Add(Status, x => x.Status);
            });
        }
    }
}
