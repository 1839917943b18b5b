/*
 * Stores and reads the links between applications and visualizations, held as
 * ApplicationVisualization rows in the EF Core context. Create and delete catch any exception and
 * return it as OperationResult.Error, and a missing id on delete gives NotFound. The list query
 * instead lets errors reach the caller and maps each row back to a repository model. The record
 * below describes an optional filter on user, application and visualization ids.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Infrastructure.Mappers;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.Interfaces.VisualizationsSettings;
using Microsoft.EntityFrameworkCore;

namespace ZaldeTec.Repositories.Implementation.VisualizationsSettings;

public sealed class ApplicationVisualizationRepository : IApplicationVisualizationRepository
{
    private readonly ZaldeTecDatabaseContext _db;

    public ApplicationVisualizationRepository(ZaldeTecDatabaseContext db)
    {
        _db = db;
    }

    #region Create/Delete
    public async Task<OperationResult<ApplicationVisualization>> CreateAsync(ApplicationVisualizationRepositoryModel model, CancellationToken cToken = default)
    {
        try
        {
            // SaveChangesAsync fills in any database-generated key on this same instance, so the
            // returned entity carries it.
            var entity = model.MapToApplicationVisualization();
            _db.ApplicationVisualization.Add(entity);
            await _db.SaveChangesAsync(cToken);

            return OperationResult.Success(entity);
        }
        catch (Exception ex)
        {
            return OperationResult.Error<ApplicationVisualization>(ex);
        }
    }

    public async Task<OperationResult<ApplicationVisualization>> DeleteByIdAsync(int id, CancellationToken cToken = default)
    {
        try
        {
            // Looking the row up first means an unknown id yields NotFound rather than an
            // exception from SaveChangesAsync. The query is tracked, so Remove acts on the loaded
            // instance.
            var result = await _db.ApplicationVisualization.FirstOrDefaultAsync(f => f.Id == id, cToken);

            if (result == null)
            {
                return OperationResult.NotFound<ApplicationVisualization>();
            }

            _db.ApplicationVisualization.Remove(result);
            await _db.SaveChangesAsync(cToken);

            // The removed entity is returned so callers still have its values after deletion.
            return OperationResult.Success(result);
        }
        catch (Exception ex)
        {
            return OperationResult.Error<ApplicationVisualization>(ex);
        }
    }
    #endregion

    /// <summary>
    /// Takes the filter the services build (ZaldeTec.Repositories.Filters). No match gives an empty
    /// list; errors are thrown to the caller.
    /// </summary>
    public async Task<List<ApplicationVisualizationRepositoryModel>> GetAllWhereAsync(
        Repositories.Filters.ApplicationVisualizationRepositoryFilter filter, CancellationToken cToken = default)
    {
        // AsNoTracking fits here because the rows are only read and mapped, never saved back.
        var result = await _db.ApplicationVisualization
            .AsNoTracking()
            .ApplyFilter(filter).ToListAsync(cToken);

        return result.Select(x => x.MapToApplicationVisualizationRepositoryModel()).ToList();
    }
}

/// <summary>
/// Filter over ApplicationVisualization rows in which each of the three criteria is an optional
/// PropertyFilter. GetFilters turns the criteria into predicate expressions on the entity.
/// </summary>
public sealed record ApplicationVisualizationRepositoryFilter : IQueryFilter<ApplicationVisualization>
{
    public PropertyFilter<string>? UserId { get; set; } = null;
    public PropertyFilter<int>? ApplicationId { get; set; } = null;
    public PropertyFilter<int>? VisualizationsId { get; set; } = null;

    public IEnumerable<System.Linq.Expressions.Expression<Func<ApplicationVisualization, bool>>>  GetFilters() 
    {
        // Each binding pairs a filter property with the entity column it constrains. ApplicationId
        // targets the column ApplicationsId, whose name differs.
        return this.Bind(bindings =>
        {
            bindings.Add(UserId, x => x.UserId);
            bindings.Add(ApplicationId, x => x.ApplicationsId);
            bindings.Add(VisualizationsId, x => x.VisualizationsId);
        });
    }
}
