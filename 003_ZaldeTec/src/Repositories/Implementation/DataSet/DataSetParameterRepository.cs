/*
 * Loads data set parameters as untracked entities, narrowed by a DataSetParameterRepositoryFilter.
 * It returns them mapped to repository models inside an OperationResult. The filter offers only a
 * data set id, which it matches against the entity's EtlTableId.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Repositories.Interfaces.DataSet;
using ZaldeTec.Repositories.RepositoryModel.DataSet;
using System.Linq.Expressions;

namespace ZaldeTec.Repositories.Implementation.DataSet;
public class DataSetParameterRepository : IDataSetParameterRepository
{
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IMapper _localMapper;
    public DataSetParameterRepository(ZaldeTecDatabaseContext db)
    {
        _db = db;

        var config = new MapperConfiguration(cfg =>
        {
            // This inline map has no member configuration, so AutoMapper's naming convention
            // decides which entity members are copied into the model.
            cfg.CreateMap<DataSetParameter, DataSetParameterRepositoryModel>();
        });

        _localMapper = config.CreateMapper();
    }
    public async Task<OperationResult<List<DataSetParameterRepositoryModel>>> GetAllWhereAsync(DataSetParameterRepositoryFilter filter, CancellationToken cToken = default)
    {
        try
        {
            var result = await _db.DataSetParameters
                .AsNoTracking()
                .ApplyFilter(filter)
                .ToListAsync(cToken);

            // When no parameters match, the result is NotFound rather than a successful empty
            // list.
            if (result != null && result.Count == 0)
                return OperationResult.NotFound();

            return OperationResult.Success(_localMapper.Map<List<DataSetParameterRepositoryModel>>(result));
        }
        catch (Exception e)
        {
            // Failures, including cancellation through cToken, are returned as an Error result
            // instead of being thrown.
            return OperationResult.Error(e);
        }
    }
}

public sealed record DataSetParameterRepositoryFilter() : IQueryFilter<DataSetParameter>
{
    /// <summary>
    /// Gets or Init DataSet Id.
    /// </summary>
    public PropertyFilter<int> DataSetId { get; init; }

    public IEnumerable<Expression<Func<DataSetParameter, bool>>> GetFilters() =>
        this.Bind(bindings =>
        {
            // The data set id is compared with EtlTableId, not with the parameter's own Id.
            bindings.Add(DataSetId, x => x.EtlTableId);
        });
}
