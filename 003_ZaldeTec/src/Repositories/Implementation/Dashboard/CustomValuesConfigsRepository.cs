/*
 * Reads, creates, updates and deletes CustomValuesConfig rows through EF Core and returns them as
 * flat repository models. Reads load the dashboard item and the expression with its application
 * reference, without tracking, and then apply the filter record. Create saves the row first and
 * then loads its Expression, so the returned model carries the expression's fields. Update changes
 * only the expression link, and delete removes all matching ids in one save.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models.DataConfigsAdditional;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Repositories.Implementation.Dashboard;

public sealed class CustomValuesConfigsRepository : ICustomValuesConfigsRepository
{
    private readonly ZaldeTecDatabaseContext _db;
    
    public CustomValuesConfigsRepository(ZaldeTecDatabaseContext db)
    {
        _db = db;
    }
    
    /// <summary>
    /// Because the query is untracked, the returned models can be changed without affecting the
    /// context.
    /// </summary>
    public async Task<List<CustomValuesConfigsRepositoryModel>> GetAllWhereAsync(CustomValuesConfigsRepositoryFilter filter, CancellationToken cToken = default)
    {
        var repositoryModels = await _db.CustomValuesConfigs
            .AsNoTracking()
            .Include(i => i.DashboardItem)
            .Include(i => i.Expression)
            .ThenInclude(expression => expression.ApplicationReference)
            .AsNoTracking()
            .ApplyFilter(filter)
            .ToListAsync(cToken);
        
        return repositoryModels
            .Select(MapToModel)
            .ToList();
    }
    
    /// <summary>
    /// The returned model holds the Id set by saving, plus FormulaText, IsSqlMode and Title from
    /// the loaded Expression.
    /// </summary>
    public async Task<CustomValuesConfigsRepositoryModel> CreateAsync(CustomValuesConfigsRepositoryModel entity, CancellationToken cToken = default)
    {
        // Both ids must be nonzero. For example, ExpressionId 5 with DashboardItemId 0 throws, and
        // nothing is added.
        if (entity.ExpressionId is 0 || entity.DashboardItemId is 0)
        {
            throw new ArgumentException("Need ExpressionId or DashboardItemId");
        }
        
        CustomValuesConfig addCustomValue = MapToEntity(entity);
        await _db.CustomValuesConfigs.AddAsync(addCustomValue, cToken);
        await _db.SaveChangesAsync(cToken);
        // Without this load, Expression would stay null and MapToModel would give null text and
        // false flags.
        await _db.Entry(addCustomValue).Reference(c => c.Expression).LoadAsync(cToken);
        return MapToModel(addCustomValue);
    }

    /// <summary>
    /// Ids that match no row are skipped, and an empty list deletes nothing.
    /// </summary>
    public async Task DeleteAsync(IEnumerable<int> ids, CancellationToken cToken = default)
    {
        var customValuesConfigsForDelete = await _db.CustomValuesConfigs
            .Where(w => ids.Contains(w.Id))
            .ToArrayAsync(cToken);
        
        _db.CustomValuesConfigs.RemoveRange(customValuesConfigsForDelete);
        await _db.SaveChangesAsync(cToken);
    }
    
    public async Task<CustomValuesConfigsRepositoryModel> UpdateAsync(int id, CustomValuesConfigsRepositoryModel entity, CancellationToken cToken = default)
    {
        var dbEntity = await _db.CustomValuesConfigs
            .FirstOrDefaultAsync(f => f.Id == id, cToken);
        
        if (dbEntity is null)
        {
            throw new InvalidOperationException($"CustomValuesConfig with id {id.ToString()} does not exist");
        }
        
        // DashboardItemId and Type in the incoming model are ignored. Only the expression link
        // changes.
        dbEntity.ExpressionId = entity.ExpressionId;
        await _db.SaveChangesAsync(cToken);
        return MapToModel(dbEntity);
    }

    /// <summary>
    /// A null Expression gives null FormulaText and Title, with IsSqlMode and IsExpressionReference
    /// false.
    /// </summary>
    private CustomValuesConfigsRepositoryModel MapToModel(CustomValuesConfig entity)
    {
        return new CustomValuesConfigsRepositoryModel
        {
            Id = entity.Id,
            DashboardItemId = entity.DashboardItemId,
            ExpressionId = entity.ExpressionId,
            Type = entity.Type,
            FormulaText = entity.Expression?.FormulaText,
            IsSqlMode = entity.Expression?.IsSqlMode is true,
            Title = entity.Expression?.Title,
            IsExpressionReference = entity.Expression?.ApplicationReference is not null
        };
    }

    /// <summary>
    /// Id is left unset. Only the two links and Type are copied.
    /// </summary>
    private CustomValuesConfig MapToEntity(CustomValuesConfigsRepositoryModel model)
    {
        return new CustomValuesConfig
        {
            DashboardItemId = model.DashboardItemId,
            ExpressionId = model.ExpressionId,
            Type = model.Type
        };
    }
}
