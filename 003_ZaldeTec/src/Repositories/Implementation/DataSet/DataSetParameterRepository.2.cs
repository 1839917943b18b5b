/*
 * Loads data set parameters through a filter and returns them as mapped repository models in an
 * operation result. The query path matches the field repository: a no-tracking read, then
 * ApplyFilter with the record's bindings, then ToListAsync. An empty list becomes NotFound, rows
 * become Success, and exceptions become Error.
 */
using AutoMapper;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.DatabaseContext;
using ZaldeTec.ExternalUserImport.Infrastructure;
using ZaldeTec.Repositories.Interfaces.DataSet;
using ZaldeTec.Repositories.RepositoryModel.DataSet;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Models;

namespace ZaldeTec.Repositories.Implementation.DataSet;

public class DataSetParameterRepository: IDataSetParameterRepository
{
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IMapper _localMapper;

    public DataSetParameterRepository(ZaldeTecDatabaseContext db)
    {
        _db = db;
        // The inline map matches members by name only; unlike the field profile, it renames no
        // member.
        _localMapper = new MapperConfiguration(cfg =>
        {
            cfg.CreateMap<Models.DataSetParameter, RepositoryModel.DataSet.DataSetParameterRepositoryModel>();
        }).CreateMapper();
    }

    public async Task<OperationResult<List<DataSetParameterRepositoryModel>>> GetAllWhereAsync(DataSetParameterRepositoryFilter filter, CancellationToken cToken = default)
    {
        try
        {
            List<DataSetParameter>? result = await _db.DataSetParameters
                .AsNoTracking()
                .ApplyFilter(filter)
                .ToListAsync(cToken);
            // The property pattern is true only for a list with zero items, so even one matching
            // parameter gives Success.
            return result is { Count: 0 } ? OperationResult.NotFound<List<DataSetParameterRepositoryModel>>() : OperationResult.Success(_localMapper.Map<List<DataSetParameterRepositoryModel>>(result));
        }
        catch (Exception e)
        {
            // Failures, including a cancelled cToken, come back as Error instead of as an
            // exception.
            return OperationResult.Error<List<DataSetParameterRepositoryModel>>(e);
        }
    }
}

public sealed record DataSetParameterRepositoryFilter : IQueryFilter<Models.DataSetParameter>
{
    public PropertyFilter<int> DataSetId { get; init; } = new();

    public IEnumerable<Expression<Func<Models.DataSetParameter, bool>>> GetFilters() => this.Bind<Models.DataSetParameter>(bindings =>
    {
        // Parameters are selected by their parent data set, which the entity stores in EtlTableId.
        bindings.Add(DataSetId, x => x.EtlTableId);
    });
}
