/*
 * Provides read access to data sets: filtered lists and single lookups by id, both returned as
 * mapped repository models wrapped in OperationResult. It also offers name existence checks that
 * return plain values. Every query runs without change tracking against the context's DataSets.
 * The list and id lookups turn an empty outcome into NotFound and any exception into Error. The
 * name checks validate their arguments up front and let query exceptions reach the caller.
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
public sealed class DataSetRepository : IDataSetRepository
{
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IMapper _localMapper;
    public DataSetRepository(ZaldeTecDatabaseContext db)
    {
        _db = db;

        var config = new MapperConfiguration(cfg =>
        {
            cfg.AddProfile<DataSetRepositoryModelProfile>();
        });

        _localMapper = config.CreateMapper();
    }
    public async Task<OperationResult<List<DataSetRepositoryModel>>> GetAllWhereAsync(DataSetRepositoryFilter filter, CancellationToken cToken = default)
    {
        try
        {
            var result = await _db.DataSets
                .AsNoTracking()
                .ApplyFilter(filter)
                .ToListAsync(cToken);

            // An empty filtered list is reported as NotFound, not as success.
            if (result != null && result.Count == 0)
                return OperationResult.NotFound();

            return OperationResult.Success(_localMapper.Map<List<DataSetRepositoryModel>>(result));
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }

    /// <summary>
    /// Looks up one data set by its Id. A missing row gives NotFound, and any failure, including
    /// cancellation, gives Error.
    /// </summary>
    public async Task<OperationResult<DataSetRepositoryModel>> GetByIdAsync(int id, CancellationToken cToken = default)
    {
        try
        {
            var result = await _db.DataSets
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == id, cToken);

            if (result == null)
                return OperationResult.NotFound();

            return OperationResult.Success(_localMapper.Map<DataSetRepositoryModel>(result));
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }

    /// <summary>
    /// The method is not async, so a null or empty name throws at the call itself, before any task
    /// exists. Otherwise it hands back the query's task directly.
    /// </summary>
    public Task<bool> ExistsByNameAsync(string name, CancellationToken cToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        return _db.DataSets.AsNoTracking().AnyAsync(ds => ds.Name == name, cToken);
    }

    public async Task<IReadOnlyDictionary<string, bool>> ExistsByNamesAsync(HashSet<string> names, CancellationToken cToken)
    {
        ArgumentNullException.ThrowIfNull(names);
        // All names are checked in one round trip. EF Core translates names.Contains into an IN
        // list over the requested names.
        var existingNames = await _db.DataSets.AsNoTracking()
            .Where(ds => names.Contains(ds.Name))
            .Select(ds => ds.Name)
            .ToListAsync(cToken);
        var existingNamesSet = existingNames.ToHashSet();
        // Every requested name gets an entry that is true only if the database returned it. For
        // names {"a","b"} with only "a" stored, the result is a→true and b→false. An empty set
        // gives an empty dictionary.
        return names.ToDictionary(name => name, existingNamesSet.Contains);
    }
    private class DataSetRepositoryModelProfile : Profile
    {
        public DataSetRepositoryModelProfile()
        {
            // Id, Name, OwnerId and DataSourceId are each mapped from the entity member of the
            // same name. No reverse map is registered, unlike the field profile.
            CreateMap<ZaldeTec.Database.Entities.DataSet, DataSetRepositoryModel>()
                .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.Id))
                .ForMember(dest => dest.Name, opt => opt.MapFrom(src => src.Name))
                .ForMember(dest => dest.OwnerId, opt => opt.MapFrom(src => src.OwnerId))
                .ForMember(dest => dest.DataSourceId, opt => opt.MapFrom(src => src.DataSourceId));
        }
    }
}

public sealed record DataSetRepositoryFilter() : IQueryFilter<ZaldeTec.Database.Entities.DataSet>
{
    /// <summary>
    /// Gets or Init DataSet Id.
    /// </summary>
    public PropertyFilter<int> DataSetId { get; init; }

    public IEnumerable<Expression<Func<ZaldeTec.Database.Entities.DataSet, bool>>> GetFilters() =>
        this.Bind(bindings =>
        {
            // The DataSetId filter matches the data set's own Id column.
            bindings.Add(DataSetId, x => x.Id);
        });
}
