/*
 * Reads data sets, either as a filtered list or as one row by primary key, and returns mapped
 * models wrapped in an operation result. Both methods run untracked queries and map rows with a
 * mapper built from the nested profile. No match gives NotFound, a match gives Success, and any
 * exception gives Error.
 */
using AutoMapper;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.ExternalUserImport.Infrastructure;
using ZaldeTec.Repositories.Interfaces.DataSet;
using ZaldeTec.Repositories.RepositoryModel.DataSet;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Models;
using ZaldeTec.Models.Datasets;

namespace ZaldeTec.Repositories.Implementation.DataSet;

public sealed class DataSetRepository : IDataSetRepository
{
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IMapper _localMapper;
    public DataSetRepository(ZaldeTecDatabaseContext db)
    {
        _db = db;
        // A fresh mapper configuration is built for each repository instance.
        _localMapper = new MapperConfiguration(cfg =>
        {
            cfg.AddProfile<DataSetRepositoryModelProfile>();
        }).CreateMapper();
    }

    public async Task<OperationResult<List<DataSetRepositoryModel>>> GetAllWhereAsync(DataSetRepositoryFilter filter, CancellationToken cToken = default)
    {
        try
        {
            List<Models.DataSet>? result = await _db.DataSets
                .AsNoTracking<Models.DataSet>()
                .ApplyFilter(filter)
                .ToListAsync(cToken);
            // An empty result list gives NotFound; a non-empty one is mapped element by element
            // into the Success value.
            return result != null && result.Count == 0 ? OperationResult.NotFound<List<DataSetRepositoryModel>>() : OperationResult.Success(_localMapper.Map<List<DataSetRepositoryModel>>(result));
        }
        catch (Exception e)
        {
            return OperationResult.Error<List<DataSetRepositoryModel>>(e);
        }
    }

    /// <summary>
    /// Looks up a single data set by its Id and returns NotFound when no row has that key.
    /// </summary>
    public async Task<OperationResult<DataSetRepositoryModel>> GetByIdAsync(int id, CancellationToken cToken = default)
    {
        try
        {
            // FirstOrDefaultAsync stops at the first row with a matching Id and returns null when
            // none exists, for example when id is 0 and no row uses it.
            Models.DataSet? result = await _db.DataSets
                .AsNoTracking<Models.DataSet>()
                .FirstOrDefaultAsync(x => x.Id == id, cToken);
            return result == null ? OperationResult.NotFound<DataSetRepositoryModel>() : OperationResult.Success(_localMapper.Map<DataSetRepositoryModel>(result));
        }
        catch (Exception e)
        {
            // Database or cancellation exceptions are wrapped as Error, as in GetAllWhereAsync.
            return OperationResult.Error<DataSetRepositoryModel>(e);
        }
    }

    private class DataSetRepositoryModelProfile : Profile
    {
        /// <summary>
        /// Id, Name, OwnerId and DataSourceId are mapped explicitly; any other destination members
        /// fall back to name matching. No reverse map is defined here.
        /// </summary>
        public DataSetRepositoryModelProfile() => CreateMap<Models.DataSet, DataSetRepositoryModel>()
            .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.Id))
            .ForMember(dest => dest.Name, opt => opt.MapFrom(src => src.Name))
            .ForMember(dest => dest.OwnerId, opt => opt.MapFrom(src => src.OwnerId))
            .ForMember(dest => dest.DataSourceId, opt => opt.MapFrom(src => src.DataSourceId));
    }
    
}

public sealed record DataSetRepositoryFilter : IQueryFilter<Models.DataSet>
{
    public PropertyFilter<int> DataSetId { get; init; } = new();

    public IEnumerable<Expression<Func<Models.DataSet, bool>>> GetFilters() => this.Bind<Models.DataSet>(bindings =>
    {
        // DataSetId is matched against the entity's own Id, not a parent key.
        bindings.Add(DataSetId, x => x.Id);
    });
}
