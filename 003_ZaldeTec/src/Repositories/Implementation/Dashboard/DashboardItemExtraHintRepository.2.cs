/*
 * Reads and edits the extra hints attached to dashboard item fields, converting entities to
 * ExtraHintRepositoryModel by hand. Queries run without tracking and are narrowed by
 * ExtraHintRepositoryFilter, whose constructor turns an array of field ids into a property filter.
 * Update and delete first load the tracked entity by id and return NotFound if it is absent. The
 * write methods catch exceptions and return them as error results, while the read lets them
 * propagate.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models.DataConfigsAdditional;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Repositories.Implementation.Dashboard;

public sealed class DashboardItemExtraHintRepository(ZaldeTecDatabaseContext db) : IDashboardItemExtraHintRepository
{
    private readonly ZaldeTecDatabaseContext _db = db;

    public async Task<IReadOnlyList<ExtraHintRepositoryModel>> GetAllWhereAsync(
        ExtraHintRepositoryFilter filter, CancellationToken cToken = default)
    {
        // Unlike the write methods, this query has no try block, so database errors reach the
        // caller, and no matches give an empty list rather than NotFound.
        var segments = await _db.DashboardItemExtraHints!.AsNoTracking().ApplyFilter(filter)
            .ToArrayAsync(cToken);
        return segments.Select(s => new ExtraHintRepositoryModel
        {
            FieldId = s.DashboardItemFieldId,
            Key = s.Key,
            Id = s.Id,
            Order = s.Order
        }).ToList();
    }

    public async Task<OperationResult> UpdateAsync(int id, ExtraHintRepositoryModel entity,
        CancellationToken cToken = default)
    {
        try
        {
            var existingHint = await _db.DashboardItemExtraHints!.FirstOrDefaultAsync(f => f.Id == id, cToken);
            if (existingHint == null)
            {
                return OperationResult.NotFound();
            }

            // The loaded entity is tracked, so changing these three properties is enough for
            // SaveChangesAsync to write them, and Id is never changed.
            existingHint.DashboardItemFieldId = entity.FieldId;
            existingHint.Key = entity.Key;
            existingHint.Order = entity.Order;

            await _db.SaveChangesAsync(cToken);
            return OperationResult.Success();
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }

    public async Task<OperationResult> CreateAsync(ExtraHintRepositoryModel extraHint, CancellationToken cToken)
    {
        try
        {
            // Id is left unset, and the returned result carries no data, so the caller does not
            // receive the new key.
            var hint = new DashboardItemExtraHint
            {
                DashboardItemFieldId = extraHint.FieldId,
                Key = extraHint.Key,
                Order = extraHint.Order
            };

            _db.DashboardItemExtraHints!.Add(hint);
            await _db.SaveChangesAsync(cToken);
            return OperationResult.Success();
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }

    public async Task<OperationResult> DeleteAsync(int existingId, CancellationToken cToken)
    {
        try
        {
            var existingHint = await _db.DashboardItemExtraHints!.FirstOrDefaultAsync(x => x.Id == existingId, cToken);
            if (existingHint == null)
            {
                return OperationResult.NotFound();
            }

            _db.DashboardItemExtraHints!.Remove(existingHint);
            await _db.SaveChangesAsync(cToken);
            return OperationResult.Success();
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }
}

public sealed record ExtraHintRepositoryFilter : IQueryFilter<DashboardItemExtraHint>
{
    public PropertyFilter<int> FieldId { get; set; } = default!;
    public PropertyFilter<int> DashboardItemId { get; set; } = default!;

    /// <summary>
    /// Passing null leaves FieldId unset. For example, new ExtraHintRepositoryFilter(new[] { 3, 7
    /// }) yields a FieldId filter whose ContainsIn is that array.
    /// </summary>
    public ExtraHintRepositoryFilter(int[]? dashboardItemFieldIds = null)
    {
        FieldId = dashboardItemFieldIds is null ? default! : new PropertyFilter<int> { ContainsIn = dashboardItemFieldIds };
    }

    public IEnumerable<Expression<Func<DashboardItemExtraHint, bool>>> GetFilters()
    {
        return this.Bind(bindings =>
        {
            // Only FieldId takes part in filtering, mapped to the entity's DashboardItemFieldId.
            bindings.Add(FieldId, x => x.DashboardItemFieldId);
        });
    }
}
