/*
 * Reads and deletes application-to-data-set link rows through the database context. Filtered reads
 * run untracked, turn an empty result into NotFound, and map entities to repository models.
 * Deletion loads the row by id, removes it and saves. Any exception becomes an error result
 * instead of being thrown. The filter record supplies predicates that pair each filter property
 * with the entity member it constrains.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Repositories.Implementation.Applications;

public sealed class ApplicationDataSetRepository(ZaldeTecDatabaseContext db) : IApplicationDataSetRepository,
    IWhereFilterRepository<ApplicationDataSetRepositoryFilter, int, OperationResult<List<ApplicationDataSetRepositoryModel>>>,
    IDeleteRepositoryById<OperationResult>
{
    private readonly ZaldeTecDatabaseContext _db = db;

    /// <summary>
    /// Each repository instance builds its own mapper, which knows only the entity-to-model map;
    /// AutoMapper maps the whole list element by element from it.
    /// </summary>
    private readonly IMapper _localMapper = new MapperConfiguration(cfg =>
        {
            cfg.CreateMap<ApplicationDataSet, ApplicationDataSetRepositoryModel>();
        }
       ).CreateMapper();

    public async Task<OperationResult<List<ApplicationDataSetRepositoryModel>>> GetAllWhereAsync(ApplicationDataSetRepositoryFilter filter,
        CancellationToken cToken = default)
    {
        try
        {
            var models = await _db
                .ApplicationDataSets
                .AsNoTracking()
                .ApplyFilter(filter)
                .ToListAsync(cToken);

            // An empty match gives NotFound rather than Success with an empty list.
            return models is { Count: 0 } ?
                OperationResult.NotFound() :
                OperationResult.Success(_localMapper.Map<List<ApplicationDataSetRepositoryModel>>(models));
        }
        catch (Exception e)
        {
            // Cancellation exceptions are caught here too and come back as error results.
            return OperationResult.Error(e);
        }
    }

    public async Task<OperationResult> DeleteByIdAsync(int id, CancellationToken cToken = default)
    {
        try
        {
            // This query is tracked because Remove needs an entity the context tracks.
            var model = await _db.ApplicationDataSets.FirstOrDefaultAsync(f => f.Id == id, cToken);

            if (model == null)
            {
                return OperationResult.NotFound();
            }

            _db.ApplicationDataSets.Remove(model);

            // The row is deleted from the database only here; Remove alone just marks it.
            await _db.SaveChangesAsync(cToken);

            return OperationResult.Success();
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }
}

public sealed record ApplicationDataSetRepositoryFilter : IQueryFilter<ApplicationDataSet>
{
    public PropertyFilter<Int32> ApplicationId { get; init; }

    public PropertyFilter<Int32> DataSetId { get; init; }

    public PropertyFilter<Boolean> IsDataSetDirect { get; init; }

    public IEnumerable<System.Linq.Expressions.Expression<Func<ApplicationDataSet, Boolean>>> GetFilters()
    {
        return this.Bind(bindings =>
        {
            // This predicate reaches through the DataSet navigation, which EF Core translates into
            // a join.
            bindings.Add(IsDataSetDirect, x => x.DataSet.IsDirect);

            bindings.Add(ApplicationId, x => x.ApplicationId);

            bindings.Add(DataSetId, x => x.DataSetId);
        });
    }
}
