/*
 * Stores and reads the links between expressions and applications through the EF Core context and
 * maps them to repository models with a mapper built per instance. GetAllWhereAsync passes its
 * filter record to ApplyFilter, where the record's GetFilters supplies predicate expressions over
 * the entity. CreateAsync, UpdateAsync and GetByIdAsync work on the same set, with the reverse map
 * copying model values onto tracked entities.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Repositories.Interfaces.Exppression;
using ZaldeTec.Repositories.RepositoryModel;
using System.Linq.Expressions;

namespace ZaldeTec.Repositories.Implementation.Exppression;

public sealed class ExpressionApplicationReferenceRepository : IExpressionApplicationReferenceRepository
{
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IMapper _localMapper;
    public ExpressionApplicationReferenceRepository(ZaldeTecDatabaseContext db)
    {
        _db = db;
        // Flattens the linked expression's FormulaText, IsSqlMode and Title into the model. The
        // reverse map ignores Id, so mapping a model onto an entity never overwrites its key.
        _localMapper = new MapperConfiguration(cfg =>
        {
            cfg.CreateMap<ExpressionApplicationReference, ExpressionApplicationReferenceRepositoryModel>()
               .ForMember(dest => dest.Id,
                    opt => opt.MapFrom(src => src.Id))
                .ForMember(dest => dest.ExpressionId,
                    opt => opt.MapFrom(src => src.ExpressionId))
                .ForPath(dest => dest.FormulaText,
                    opt => opt.MapFrom(src => src.Expression.FormulaText))
                .ForPath(dest => dest.IsSqlMode,
                    opt => opt.MapFrom(src => src.Expression.IsSqlMode))
                .ForPath(dest => dest.Title,
                    opt => opt.MapFrom(src => src.Expression.Title))
                .ForMember(dest => dest.ApplicationId,
                    opt => opt.MapFrom(src => src.ApplicationId))
                .ForMember(dest => dest.IsVariable,
                    opt => opt.MapFrom(src => src.IsVariable))
                .ReverseMap()
                .ForMember(dest => dest.Id, opt => opt.Ignore());

        }).CreateMapper();
    }
    /// <summary>
    /// Return a list of Expressions
    /// </summary>
    public async Task<List<ExpressionApplicationReferenceRepositoryModel>> GetAllWhereAsync(ExpressionApplicationReferenceRepositoryFilter filter, CancellationToken cToken = default)
    {
        // The Include of Expression supplies the values the ForPath mappings read. AsNoTracking
        // fits because the rows are only mapped and returned, never saved.
        var results = await _db.ExpressionApplicationReferences
            .Include(i => i.Expression)
            .ThenInclude(e => e.FieldReferences)
            .AsNoTracking()
            .ApplyFilter(filter)
            .ToListAsync(cToken);

        return _localMapper.Map<List<ExpressionApplicationReferenceRepositoryModel>>(results);
    }

    public async Task<ExpressionApplicationReferenceRepositoryModel> CreateAsync(ExpressionApplicationReferenceRepositoryModel entity, CancellationToken cToken = default)
    {
        // Only the key fields are copied. FormulaText, IsSqlMode and Title on the input are not
        // written.
        var add = new ExpressionApplicationReference
        {
            ApplicationId = entity.ApplicationId,
            IsVariable = entity.IsVariable,
            ExpressionId = entity.ExpressionId,
        };

        _db.ExpressionApplicationReferences.Add(add);
        await _db.SaveChangesAsync(cToken);

        // After SaveChangesAsync the entity's Id holds the generated key. The returned model is a
        // copy of the input with that Id, so other fields echo the input rather than the stored
        // row.
        return entity with { Id = add.Id };

    }

    public async Task<ExpressionApplicationReferenceRepositoryModel> UpdateAsync(int id, ExpressionApplicationReferenceRepositoryModel entity, CancellationToken cToken = default)
    {
        // The row is matched on ExpressionId equal to id.
        var dbEntity = await _db.ExpressionApplicationReferences
            .FirstOrDefaultAsync(f => f.ExpressionId == id, cToken);
        if (dbEntity is null)
        {
            throw new InvalidOperationException($"{nameof(ExpressionApplicationReferenceRepositoryModel)} with id {id} does not exist.");
        }

        // Mapping onto the tracked entity lets the change tracker record which properties changed.
        _localMapper.Map(entity, dbEntity);
        // note: EF Core will only save the changes we have made above
        await _db.SaveChangesAsync(cToken);

        return _localMapper.Map<ExpressionApplicationReferenceRepositoryModel>(dbEntity);
    }

    public async Task<ExpressionApplicationReferenceRepositoryModel> GetByIdAsync(int id, CancellationToken cToken = default)
    {
        var dbEntity = await _db.ExpressionApplicationReferences
            .FirstOrDefaultAsync(f => f.Id == id, cToken);

        // When no row has this Id, dbEntity is null when it reaches the mapper.
        return _localMapper.Map<ExpressionApplicationReferenceRepositoryModel>(dbEntity);
    }
}

/// <summary>
/// Each filter property is optional in practice. GetFilters turns the set ones into predicates that
/// are combined by the caller's ApplyFilter.
/// </summary>
public sealed record ExpressionApplicationReferenceRepositoryFilter : IQueryFilter<ExpressionApplicationReference>
{
    public PropertyFilter<int> ApplicationId { get; set; } = null!;
    public StringFilter Title { get; set; } = null!;
    public PropertyFilter<int> ExpressionId { get; set; } = null!;

    public CollectionFilter<int> DataSetFieldIds { get; set; } = null!;
    public PropertyFilter<bool> IsVariable { get; set; } = null!;
    public PropertyFilter<string> UserId { get; set; } = null!;

    public IEnumerable<Expression<Func<ExpressionApplicationReference, bool>>> GetFilters()
    {
        var finalResult = new List<Expression<Func<ExpressionApplicationReference, bool>>>();
        finalResult.AddRange(this.Bind(bindings =>
        {
            bindings.Add(ApplicationId, x => x.ApplicationId);
            bindings.Add(Title, x => x.Expression.Title);
            bindings.Add(ExpressionId, x => x.ExpressionId);
            bindings.Add(IsVariable, x => x.IsVariable);
            // UserId is compared against the owner of the linked application, not a field on the
            // reference itself.
            bindings.Add(UserId, x => x.Application.OwnerId!);
        }));

        // DataSetFieldIds collection filter applies to nested FieldReferences
        if (DataSetFieldIds != null)
        {
            // Contains keeps references whose expression uses the field id, e.g. 4. ContainsAny
            // with [3, 5] keeps those using 3 or 5. ContainsAll with [3, 5] keeps only expressions
            // whose FieldReferences include both 3 and 5.
            if (DataSetFieldIds.Contains.TryGetValue(out var value))
                finalResult.Add((x) => x.Expression.FieldReferences.Any(fr => fr.DataSetFieldId == value));
            if (DataSetFieldIds.ContainsAny.TryGetValue(out var values))
                finalResult.Add(x => x.Expression.FieldReferences.Any(fr => values.Contains(fr.DataSetFieldId)));
            if (DataSetFieldIds.ContainsAll.TryGetValue(out var allValues))
                finalResult.Add(x => allValues.All(val => x.Expression.FieldReferences.Any(fr => fr.DataSetFieldId == val)));
        }

        // An empty list means no predicates are added.
        return finalResult;

    }
}
