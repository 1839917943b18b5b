/*
 * Builds the query filter for data transfer jobs from two property filters, one on EtlTableId and
 * one on job status. GetFilters passes both to Bind as expressions over DataTransferJobInfo.
 */
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;

namespace ZaldeTec.Repositories.Implementation.DataSet;

public sealed record DataTransferJobInfoRepositoryFilter : IQueryFilter<DataTransferJobInfo>
{
    public PropertyFilter<int> EtlTableId { get; init; }

    public PropertyFilter<DataTransferJobStatus> Status { get; init; }

    public IEnumerable<Expression<Func<DataTransferJobInfo, bool>>> GetFilters()
        => this.Bind(bindings =>
        {
            bindings.Add(EtlTableId, x => x.EtlTableId);
            bindings.Add(Status, x => x.Status);
        });
}
