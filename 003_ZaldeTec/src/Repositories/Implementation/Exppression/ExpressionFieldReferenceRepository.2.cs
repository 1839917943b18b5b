/*
 * Reads links between expressions and dataset fields, together with each expression's title,
 * formula and SQL mode, and can create or delete such links. When the filter names applications,
 * the ids of the expressions those applications use are gathered first and merged into the
 * filter's expression-id set before the query runs. Rows then match the caller's ids or the
 * applications' expressions. Errors from reading or creating come back inside an OperationResult
 * instead of being thrown.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Repositories.Interfaces.Exppression;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Repositories.Implementation.Exppression;

public sealed class ExpressionFieldReferenceRepository : IExpressionFieldReferenceRepository
{
    private readonly ZaldeTecDatabaseContext _db;

    public ExpressionFieldReferenceRepository(ZaldeTecDatabaseContext db)
    {
        _db = db;
    }

    public async Task<OperationResult<List<ExpressionFieldReferenceRepositoryModel>>>
        GetAllWhereAsync(ExpressionFieldReferenceRepositoryFilter filter, CancellationToken cToken = default)
    {
        try
        {
            // The property pattern skips both a null array and an empty one, so an empty
            // ApplicationIds leaves the filter as it is.
            if (filter.ApplicationIds is { Length: > 0 })
            {
                var expressionIds = await GetSelectedAppsExpressionIdsAsync(filter.ApplicationIds, cToken);

                // The merge builds new records with `with`, so the caller's filter object is not
                // changed.
                filter = GetFilterWithUnitedExpressionIds(filter, expressionIds);
            }

            var expressionConfigs = await _db.ExpressionFieldReferences
                .AsNoTracking()
                .Include(i => i.Expression)
                .ApplyFilter(filter)
                .ToListAsync(cToken);

            return OperationResult.Success(expressionConfigs.Select(s => new ExpressionFieldReferenceRepositoryModel
            {
                DataSetFieldId = s.DataSetFieldId,
                ExpressionId = s.ExpressionId,
                FormulaText = s.Expression.FormulaText,
                Title = s.Expression.Title,
                IsSqlMode = s.Expression.IsSqlMode,
                Id = s.Id,
            }).ToList());
        }
        catch (Exception e)
        {
            return (OperationResult<List<ExpressionFieldReferenceRepositoryModel>>)OperationResult.Error(e);
        }
    }

    /// <summary>
    /// Collects expression ids for the given applications from three sources: dashboard item
    /// measures, direct expression-application links, and dashboard item custom values.
    /// </summary>
    private async Task<int[]> GetSelectedAppsExpressionIdsAsync(int[] appIds, CancellationToken cToken = default)
    {
        // Чтобы отображать выражения приложений в отчёте
        var dashboardExpressions = await _db.Dashboards
            .AsNoTracking()
            .Where(dashboard => appIds.Contains(dashboard.ApplicationId))
            .SelectMany(dashboard => dashboard.Items)
            .SelectMany(item => item.DashboardItemFields)
            .Select(field => field.DashboardItemMeasure)
            .Select(measure => measure.Expression)
            .Where(expression => expression is not null)
            .Select(expression => expression.Id)
            .ToArrayAsync(cToken);
        
        // Чтобы редактировать выражения приложений
        var appExpressions = await _db.ExpressionApplicationReferences
            .AsNoTracking()
            .Where(expressionApplicationReference => appIds.Contains(expressionApplicationReference.ApplicationId))
            .Select(expressionApplicationReference => expressionApplicationReference.ExpressionId)
            .ToArrayAsync(cToken);
        
        //Чтобы показывать данные от выражений в ячейку с данными
        var expressionFromCustomValues = await _db.Dashboards
            .Where(dashboard => appIds.Contains(dashboard.ApplicationId))
            .SelectMany(dashboard => dashboard.Items)
            .SelectMany(item => item.CustomValuesConfigs)
            .Select(customValue => customValue.Expression)
            .Where(expression => expression is not null)
            .Select(expression => expression.Id)
            .ToArrayAsync(cToken);

        List<int> result = new List<int>();
        // Union drops duplicates, so an id found by more than one query appears once; for example
        // {3,5}, {5} and {8} give {3,5,8}.
        result.AddRange(dashboardExpressions.Union(appExpressions).Union(expressionFromCustomValues));

        return result.ToArray();
    }

    /// <summary>
    /// Merges the application-derived ids into the filter's ExpressionId.ContainsIn and returns a
    /// copy. With no ExpressionId filter, a new one is made that holds only the new ids. If
    /// ContainsIn has no value, the new ids replace it and the other settings of the existing
    /// property filter are kept. Otherwise both sets are united, so old {5,7} and new {7,9} give
    /// {7,9,5}.
    /// </summary>
    internal static ExpressionFieldReferenceRepositoryFilter
        GetFilterWithUnitedExpressionIds(ExpressionFieldReferenceRepositoryFilter oldFilter, int[] newExpressionIds)
    {
        if (oldFilter.ExpressionId is null)
            return oldFilter with { ExpressionId = new PropertyFilter<int> { ContainsIn = newExpressionIds } };

        var oldExpressionIds = oldFilter.ExpressionId.ContainsIn.TryGetValue(out var expressionIds);

        var unitedExpressions = oldFilter.ExpressionId with
        {
            ContainsIn = oldExpressionIds
                ? newExpressionIds.Union(expressionIds).ToArray()
                : newExpressionIds,
        };

        return oldFilter with { ExpressionId = unitedExpressions };
    }

    /// <summary>
    /// Only the two foreign keys go into the new entity, and the method returns the model it was
    /// given, so the Id is not read back from the saved row.
    /// </summary>
    public async Task<OperationResult<ExpressionFieldReferenceRepositoryModel>> CreateAsync(
        ExpressionFieldReferenceRepositoryModel entity, CancellationToken cToken = default)
    {
        try
        {
            var expression = new Models.DataConfigs.ExpressionFieldReference
            {
                DataSetFieldId = entity.DataSetFieldId,
                ExpressionId = entity.ExpressionId
            };
            await _db.ExpressionFieldReferences.AddAsync(expression, cToken);
            await _db.SaveChangesAsync(cToken);
            return OperationResult.Success(entity);
        }
        catch (Exception e)
        {
            return (OperationResult<ExpressionFieldReferenceRepositoryModel>)OperationResult.Error(e);
        }
    }
    
    public async Task<OperationResult> DeleteByIdAsync(int id, CancellationToken cToken = default)
    {
        try
        {
            // The row is fetched with tracking so that Remove can mark it deleted before
            // SaveChangesAsync runs.
            var meausre = await _db.ExpressionFieldReferences.FirstOrDefaultAsync(f => f.Id == id, cToken);
            _db.ExpressionFieldReferences.Remove(meausre!);
            await _db.SaveChangesAsync(cToken);
            return OperationResult.Success();
        }
        catch (Exception)
        {
            return OperationResult.Success();
        }
    }
}
