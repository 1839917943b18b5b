/*
 * Returns data set transformations chosen by a filter as repository models wrapped in an operation
 * result. The query runs without tracking and goes through ApplyFilter, and a mapper configured in
 * the constructor converts the rows. An empty list becomes NotFound and an exception becomes
 * Error.
 */
using AutoMapper;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.DatabaseContext;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ExternalUserImport.Infrastructure;
using ZaldeTec.Models.Datasets;
using ZaldeTec.Repositories.Interfaces.DataSet;
using ZaldeTec.Repositories.RepositoryModel.DataSet;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;

namespace ZaldeTec.Repositories.Implementation.DataSet;

public sealed class DataSetTransformationRepository : IDataSetTransformationRepository
{
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IMapper _localMapper;
    public DataSetTransformationRepository(ZaldeTecDatabaseContext db)
    {
        _db = db;
        _localMapper = new MapperConfiguration(cfg =>
        {
            // Transformation entities map to repository models by matching member names.
            cfg.CreateMap<Models.DataSetTransformation, DataSetTransformationRepositoryModel>();
            // TransformParameters is also given a map to its own type, and this map is registered
            // in the same mapper.
            cfg.CreateMap<ViewModels.DataSet.TransformParameters, ViewModels.DataSet.TransformParameters>();
        }).CreateMapper();
    }

    public async Task<OperationResult<List<DataSetTransformationRepositoryModel>>> GetAllWhereAsync(DataSetTransformationRepositoryFilter filter, CancellationToken cToken = default)
    {
        try
        {
            // The entities are loaded untracked, so the context does not watch them for changes.
            List<Models.DataSetTransformation>? result = await _db.DataSetTransformations
                .AsNoTracking()
                .ApplyFilter(filter)
                .ToListAsync(cToken);
            // Only a list with zero items gives NotFound; any rows are mapped into the Success
            // value.
            return result is { Count: 0 } ? OperationResult.NotFound<List<DataSetTransformationRepositoryModel>>() : OperationResult.Success(_localMapper.Map<List<DataSetTransformationRepositoryModel>>(result));
        }
        catch (Exception e)
        {
            // Any exception from the query or the mapping, including cancellation, is returned as
            // Error.
            return OperationResult.Error<List<DataSetTransformationRepositoryModel>>(e);
        }
    }
}
