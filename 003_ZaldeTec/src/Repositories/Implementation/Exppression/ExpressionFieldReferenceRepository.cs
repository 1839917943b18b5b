/*
 * Lists, creates and deletes links between expressions and dataset fields through the EF Core
 * database context. A listing can be limited to applications: the IDs of expressions those
 * applications use are gathered from three sources. They are merged into the filter's ExpressionId
 * set before the query runs. Rows are projected together with the linked expression's formula,
 * title and SQL-mode flag. Each public method catches exceptions and returns them as an
 * OperationResult instead of throwing.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Repositories.Interfaces.Exppression;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Repositories.Implementation.Exppression;

public sealed class ExpressionFieldReferenceRepository: IExpressionFieldReferenceRepository
{
    private readonly ZaldeTecDatabaseContext _db;

    public ExpressionFieldReferenceRepository(ZaldeTecDatabaseContext db)
    {
        _db = db;
    }

    public async Task<OperationResult<List<ExpressionFieldReferenceRepositoryModel>>> GetAllWhereAsync(
        ExpressionFieldReferenceRepositoryFilter filter,
        CancellationToken cToken = new CancellationToken())
    {
        try
        {
            // A null or empty ApplicationIds skips the application lookup, so the caller's filter
            // is used as given.
            if (filter.ApplicationIds is {Length: > 0})
            {
                int[] selectedAppExpressionIds = await GetSelectedAppsExpressionIdsAsync(filter.ApplicationIds, cToken);
                // The reassigned filter is a new record made with "with", so the caller's instance
                // is not modified.
                filter = GetFilterWithUnitedExpressionIds(filter, selectedAppExpressionIds);
            }

            // Include loads the related Expression so the projection below can read its formula,
            // title and mode. AsNoTracking fits because the rows are only read.
            var e = await _db.ExpressionFieldReferences.Include(i => i.Expression)
                .AsNoTracking()
                .ApplyFilter(filter)
                .ToListAsync(cToken);

            var output = e.Select(s => new ExpressionFieldReferenceRepositoryModel
            {
                DataSetFieldId = s.DataSetFieldId,
                ExpressionId = s.ExpressionId,
                FormulaText = s.Expression.FormulaText,
                Title = s.Expression.Title,
                IsSqlMode = s.Expression.IsSqlMode,
                Id = s.Id
            }).ToList();

            return OperationResult.Success(output);
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }

    /// <summary>
    /// Gathers expression IDs from three sources for the given applications: measures on dashboard
    /// item fields, explicit expression-application references, and item custom value configs. Null
    /// expressions are dropped in both dashboard queries.
    /// </summary>
    private async Task<int[]> GetSelectedAppsExpressionIdsAsync(int[] appIds, CancellationToken cToken = new CancellationToken())
    {
        var dashItemMeasureExpressionIds = await _db.Dashboards
            .AsNoTracking()
            .Where(dashboard => appIds.Contains(dashboard.ApplicationId))
            .SelectMany(dashboard => dashboard.Items)
            .SelectMany(item => item.DashboardItemFields)
            .Select(field => field.DashboardItemMeasure)
            .Select(measure => measure.Expression)
            .Where(expression => expression != null)
            .Select(expression => expression!.Id)
            .ToArrayAsync(cToken);

        var expressionAppRefsExpressionIds = await _db.ExpressionApplicationReferences
            .AsNoTracking()
            .Where(expressionApplicationReference => appIds.Contains(expressionApplicationReference.ApplicationId))
            .Select(expressionApplicationReference => expressionApplicationReference.ExpressionId)
            .ToArrayAsync(cToken);

        var dashCustomValueExpressionIds = await _db.Dashboards
            .Where(dashboard => appIds.Contains(dashboard.ApplicationId) )
            .SelectMany(dashboard => dashboard.Items)
            .SelectMany(item => item.CustomValuesConfigs)
            .Select(customValue => customValue.Expression)
            .Where(expression => expression != null)
            .Select(expression => expression!.Id)
            .ToArrayAsync(cToken);

        // Union removes duplicates across the three lists. For example, measures [3,5], references
        // [5,7] and custom values [3,9] give [3,5,7,9].
        List<int> output = new List<int>();
        output.AddRange(dashItemMeasureExpressionIds
            .Union(expressionAppRefsExpressionIds)
            .Union(dashCustomValueExpressionIds)
        );
        return output.ToArray();
    }

    internal static ExpressionFieldReferenceRepositoryFilter? GetFilterWithUnitedExpressionIds(ExpressionFieldReferenceRepositoryFilter oldFilter, int[] newExpressionIds)
    {
        // With no existing ExpressionId filter, the new filter matches only the
        // application-derived IDs.
        if (oldFilter.ExpressionId == null) return oldFilter with
        {
            ExpressionId = new PropertyFilter<int>
            {
                ContainsIn = newExpressionIds
            }
        };
        // Apply union with the existing ExpressionId filter
        var expressionIdFilterOption = oldFilter.ExpressionId;
        var hasExpressionIds = expressionIdFilterOption.ContainsIn.TryGetValue(out var expressionIds);
        // An existing filter keeps its other settings, and its ContainsIn set is widened rather
        // than narrowed. For example, existing [1,3] with new [3,4] becomes [3,4,1], new IDs
        // first.
        var unionizedExpressionIdFilter = expressionIdFilterOption with
        {
            ContainsIn = hasExpressionIds
                ? newExpressionIds.Union(expressionIds).ToArray()
                : newExpressionIds
        };
        return oldFilter with { ExpressionId = unionizedExpressionIdFilter};
    }

    public async Task<OperationResult<ExpressionFieldReferenceRepositoryModel>> CreateAsync(ExpressionFieldReferenceRepositoryModel entity, CancellationToken cToken = new CancellationToken())
    {
        try
        {
            // Only the two foreign keys are copied. The entity's Id is left for the database to
            // assign.
            var element = new ExpressionFieldReference
            {
                DataSetFieldId = entity.DataSetFieldId,
                ExpressionId = entity.ExpressionId,
            };

            await _db.ExpressionFieldReferences.AddAsync(element, cToken);
            await _db.SaveChangesAsync(cToken);

            // Returns the model that was passed in, not the saved entity, so its Id is not updated
            // from the insert.
            return OperationResult.Success(entity);
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }

    public async Task<OperationResult> DeleteByIdAsync(int id, CancellationToken cToken = new CancellationToken())
    {
        try
        {
            var result = await _db.ExpressionFieldReferences.FirstOrDefaultAsync(f => f.Id == id, cToken);
            _db.ExpressionFieldReferences.Remove(result!);
            await _db.SaveChangesAsync(cToken);
            return OperationResult.Success();
        }
        catch (Exception)
        {
            // Any exception during lookup, removal or save is caught here and still reported as
            // success.
            return OperationResult.Success();
        }
    }
}
