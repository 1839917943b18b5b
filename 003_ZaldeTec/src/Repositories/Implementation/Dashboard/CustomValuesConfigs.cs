/*
 * Stores and reads configuration rows that link a dashboard item to an expression through the EF
 * Core context, converting between database entities and repository models. Reads load the linked
 * dashboard item, the expression and its application reference without change tracking, then
 * narrow the rows with a filter record whose property filters are bound to entity columns. Writes
 * add, remove or change rows and save at once. Create and update map the saved entity back to a
 * model, so callers receive the database-assigned Id.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Repositories.Implementation.Dashboard;

/// <inheritdoc />
public sealed class CustomValuesConfigsRepository : ICustomValuesConfigsRepository
{
    private readonly ZaldeTecDatabaseContext _db;

    /// <inheritdoc cref="CustomValuesConfigsRepository" />
    public CustomValuesConfigsRepository(ZaldeTecDatabaseContext db)
    {
        _db = db;
    }

    /// <inheritdoc />
    public async Task<List<CustomValuesConfigsRepositoryModel>> GetAllWhereAsync(
        CustomValuesConfigsRepositoryFilter filter,
        CancellationToken cToken = default)
    {
        // Filtering runs in the database through ApplyFilter. Mapping to models happens in memory
        // after ToListAsync, so MapToModel is never translated to SQL.
        return (await _db.CustomValuesConfigs
                .AsNoTracking()
                .Include(i => i.DashboardItem)
                .Include(i => i.Expression)
                    .ThenInclude(expression => expression.ApplicationReference)
                .AsNoTracking()
                .ApplyFilter(filter)
                .ToListAsync(cToken))
            .Select(MapToModel)
            .ToList(); ;
    }

    /// <inheritdoc />
    public async Task<CustomValuesConfigsRepositoryModel> CreateAsync(CustomValuesConfigsRepositoryModel entity, CancellationToken cToken = default)
    {
        // If either key is still 0, the call throws, so both must be set before the row is added.
        if (entity.ExpressionId == 0 || entity.DashboardItemId == 0) throw new ArgumentException("Need ExpressionId or DashboardItemId");
        var addCustomValue = MapToEntity(entity);

        await _db.CustomValuesConfigs.AddAsync(addCustomValue, cToken);
        await _db.SaveChangesAsync(cToken);

        // The new entity holds only key values. Loading Expression lets MapToModel fill
        // FormulaText, IsSqlMode and Title.
        await _db.Entry(addCustomValue).Reference(c => c.Expression).LoadAsync(cToken);

        return MapToModel(addCustomValue);
    }

    /// <inheritdoc />
    public async Task DeleteAsync(IEnumerable<int> ids, CancellationToken cToken = default)
    {
        // Ids with no matching row are ignored. An empty list removes nothing but still reaches
        // SaveChangesAsync.
        var entities = await _db.CustomValuesConfigs.Where(w => ids.Contains(w.Id)).ToArrayAsync(cToken);

        _db.CustomValuesConfigs.RemoveRange(entities);

        await _db.SaveChangesAsync(cToken);
    }

    /// <inheritdoc />
    public async Task<CustomValuesConfigsRepositoryModel> UpdateAsync(int id,
        CustomValuesConfigsRepositoryModel entity, CancellationToken cToken = default)
    {
        // This query tracks the entity, so assigning a property is enough for SaveChangesAsync to
        // write it.
        var dbEntity = await _db.CustomValuesConfigs.FirstOrDefaultAsync(f => f.Id == id, cToken);

        if (dbEntity == null)
        {
            throw new InvalidOperationException($"CustomValuesConfig with id {id.ToString()} does not exist");
        }

        // Only ExpressionId is copied. DashboardItemId and Type in the input model are ignored.
        dbEntity.ExpressionId = entity.ExpressionId;

        await _db.SaveChangesAsync(cToken);

        // Expression is not loaded here, so FormulaText and Title come out null and IsSqlMode
        // false unless the context already tracks that expression.
        return MapToModel(dbEntity);
    }

    /// <summary>
    /// When Expression is absent, text fields are null and both flags are false.
    /// </summary>
    private CustomValuesConfigsRepositoryModel MapToModel(Database.Entities.DataConfigsAdditional.CustomValuesConfig entity)
    {
        return new CustomValuesConfigsRepositoryModel
        {
            Id = entity.Id,
            DashboardItemId = entity.DashboardItemId,
            ExpressionId = entity.ExpressionId,
            Type = entity.Type,
            FormulaText = entity.Expression?.FormulaText,
            IsSqlMode = entity.Expression?.IsSqlMode ?? false,
            Title = entity.Expression?.Title,

            IsExpressionReference = entity.Expression?.ApplicationReference != null
        };
    }

    private Database.Entities.DataConfigsAdditional.CustomValuesConfig MapToEntity(CustomValuesConfigsRepositoryModel model)
    {
        // Id is left unset so the database assigns it on save.
        return new Database.Entities.DataConfigsAdditional.CustomValuesConfig
        {
            DashboardItemId = model.DashboardItemId,
            ExpressionId = model.ExpressionId,
            Type = model.Type,
        };
    }
}

/// <see cref="ZaldeTec.Database.Entities.DataConfigsAdditional.CustomValuesConfig"/>
public sealed record CustomValuesConfigsRepositoryFilter
    : IQueryFilter<Database.Entities.DataConfigsAdditional.CustomValuesConfig>
{
    public PropertyFilter<int> DashboardItemId { get; set; }
    public PropertyFilter<int?> ExpressionId { get; set; }
    public PropertyFilter<ZaldeTec.Core.Enums.DataConfigsAdditional.CustomValuesConfigType?> Type { get; set; }

    /// <inheritdoc />
    public IEnumerable<System.Linq.Expressions.Expression<Func<Database.Entities.DataConfigsAdditional.CustomValuesConfig, bool>>> GetFilters()
    {
        // Each binding pairs a property filter with the entity column it tests. The resulting
        // predicates are what ApplyFilter adds to the query.
        return this
            .Bind(bindings =>
            {
                bindings.Add(DashboardItemId, x => x.DashboardItemId);
                bindings.Add(ExpressionId, x => x.ExpressionId);
                bindings.Add(Type, x => x.Type);
            });
    }
}
