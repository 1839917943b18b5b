/*
 * Reads and deletes the rows that link an application to a data set, through the shared EF Core
 * context. GetAllWhereAsync passes a filter record, which pairs ApplicationId and DataSetId
 * filters with the matching entity properties, to ApplyFilter, then maps the untracked rows to
 * repository models with a mapper built in the constructor. DeleteByIdAsync loads the row tracked,
 * removes it and saves. Neither method throws: a missing row or empty result becomes NotFound and
 * any exception, including cancellation, becomes an Error result.
 */
using System.Linq.Expressions;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Repositories.Implementation.Applications;

/// <summary>
/// Both properties are required, so every caller must supply a filter for application and for data
/// set when building it.
/// </summary>
public sealed record ApplicationDataSetRepositoryFilter : IQueryFilter<Models.ApplicationDataSet>
{
    #region Properties

    public required PropertyFilter<int> ApplicationId { get; init; }
    public required PropertyFilter<int> DataSetId { get; init; }

    #endregion Properties

    #region IQueryFilter<ApplicationDataSet> Members

    /// <summary>
    /// Hands the Bind helper one pairing per property filter, so the expressions it yields line up
    /// with ApplicationId and DataSetId on the entity.
    /// </summary>
    public IEnumerable<Expression<Func<Models.ApplicationDataSet, bool>>> GetFilters()
    {
        return this.Bind(bindings =>
        {
            bindings.Add(ApplicationId, x => x.ApplicationId);
            bindings.Add(DataSetId, x => x.DataSetId);
        });
    }

    #endregion IQueryFilter<ApplicationDataSet> Members
}

public sealed class ApplicationDataSetRepository :
    IApplicationDataSetRepository
{
    #region Fields

    private readonly ZaldeTecDatabaseContext _db;
    private readonly IMapper _localMapper;

    #endregion Fields
    
    #region Constructors
    
    public ApplicationDataSetRepository(ZaldeTecDatabaseContext db)
    {
        _db = db;
        // The mapper holds one map only and is rebuilt for each repository instance, so it cannot
        // be used for other types.
        _localMapper = new MapperConfiguration(cfg =>
        {
            cfg.CreateMap<Models.ApplicationDataSet, ApplicationDataSetRepositoryModel>();
        }).CreateMapper();
    }
    #endregion Constructors

    #region IApplicationDataSetRepository Members

    public async Task<OperationResult<List<ApplicationDataSetRepositoryModel>>?> GetAllWhereAsync(
        ApplicationDataSetRepositoryFilter filter, CancellationToken cToken = default)
    {
        try
        {
            // Rows are read untracked because they are only mapped, never changed through this
            // context.
            var appDataSets = await _db.ApplicationDataSets
                .AsNoTracking()
                .ApplyFilter(filter)
                .ToListAsync(cToken);
            // An empty match yields NotFound rather than a successful empty list, so callers must
            // treat NotFound as "no links".
            if (appDataSets is { Count: 0 }) return OperationResult.NotFound();

            return OperationResult.Success(_localMapper.Map<List<ApplicationDataSetRepositoryModel>>(appDataSets));
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }

    #endregion IApplicationDataSetRepository Members

    #region IApplicationDataSetRepository Members

    public async Task<OperationResult?> DeleteByIdAsync(int id, CancellationToken cToken = default)
    {
        try
        {
            // Tracked here, unlike the read above, because Remove and SaveChangesAsync need the
            // entity attached to the context.
            var entity = await _db.ApplicationDataSets
                .FirstOrDefaultAsync(f => f.Id == id, cToken);

            if (entity == null) return OperationResult.NotFound();

            _db.ApplicationDataSets.Remove(entity);
            await _db.SaveChangesAsync(cToken);
            return OperationResult.Success();
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }

    #endregion IApplicationDataSetRepository Members
}
