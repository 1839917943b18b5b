/*
 * Reads, creates and updates links between an expression and an application through the EF Core
 * context, returning flat repository models. A mapper built for each repository instance copies
 * the link's own columns and lifts the linked expression's formula text, SQL mode flag and title
 * onto the model. Queries take the companion filter record, whose GetFilters builds predicate
 * expressions that are passed to ApplyFilter before the rows are loaded. Writes go straight to the
 * context and are saved at once.
 */
using System.Linq.Expressions;
using AutoMapper;
using AutoMapper.Internal;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Repositories.Interfaces.Exppression;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Repositories.Implementation.Exppression;

public sealed class ExpressionApplicationReferenceRepository : IExpressionApplicationReferenceRepository
{
  #region // class variable

  private readonly ZaldeTecDatabaseContext _db;
  private readonly IMapper _localMapper;

  #endregion

  #region // constructor

  public ExpressionApplicationReferenceRepository(ZaldeTecDatabaseContext db)
  {
    _db = db;
    // The reverse map ignores Id, so mapping a model back to an entity leaves the key for the
    // database to assign.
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
         .ForMember(dest => dest.Id,
                    opt => opt.Ignore())
        ;
    }).CreateMapper();
  }

  #endregion

  public async Task<List<ExpressionApplicationReferenceRepositoryModel>> GetAllWhereAsync(ExpressionApplicationReferenceRepositoryFilter filter, CancellationToken cToken = default)
  {
    // No tracking is needed because rows are only mapped. Including Expression is what fills
    // FormulaText, IsSqlMode and Title in the results.
    var dbEntities = await _db.ExpressionApplicationReferences.AsNoTracking()
                              .Include(i => i.Expression)
                              .ThenInclude(e => e.FieldReferences)
                              .ApplyFilter(filter)
                              .ToListAsync(cToken);

    return _localMapper.Map<List<ExpressionApplicationReferenceRepositoryModel>>(dbEntities);
  }

  public async Task<ExpressionApplicationReferenceRepositoryModel> CreateAsync(ExpressionApplicationReferenceRepositoryModel entity, CancellationToken cToken = default)
  {
    var add = new ExpressionApplicationReference
    {
      ApplicationId = entity.ApplicationId,
      IsVariable = entity.IsVariable,
      ExpressionId = entity.ExpressionId
    };

    // After SaveChangesAsync the database-generated key is present on add.Id.
    _db.ExpressionApplicationReferences.Add(add);
    await _db.SaveChangesAsync(cToken);

    // The caller's model is returned with only Id replaced, so FormulaText, IsSqlMode and Title
    // stay as the caller sent them.
    return entity with { Id = add.Id };
  }

  public async Task<ExpressionApplicationReferenceRepositoryModel> UpdateAsync(int id, ExpressionApplicationReferenceRepositoryModel entity, CancellationToken cToken = default)
  {
    // This query is tracked, so the property changes below are written by the following
    // SaveChangesAsync.
    var dbEntity = await _db.ExpressionApplicationReferences.FirstOrDefaultAsync(f => f.Id == id, cToken);
    
    if (dbEntity == null)
    {
      throw new InvalidOperationException($"ExpressionApplicationReferenceRepositoryModel with id {id} does not exist.");
    }
    
    // Only ExpressionId and ApplicationId are changed. IsVariable and any values lifted from the
    // expression are left untouched.
    dbEntity.ExpressionId = entity.ExpressionId;
    dbEntity.ApplicationId = entity.ApplicationId;

    await _db.SaveChangesAsync(cToken);
    return _localMapper.Map<ExpressionApplicationReferenceRepositoryModel>(dbEntity);
  }

  public async Task<ExpressionApplicationReferenceRepositoryModel> GetByIdAsync(int id, CancellationToken cToken = default)
  {
    // Unlike UpdateAsync, a missing id does not throw here. The null from FirstOrDefaultAsync goes
    // straight to the mapper.
    var dbEntity = await _db.ExpressionApplicationReferences.FirstOrDefaultAsync(f => f.Id == id, cToken);
    return _localMapper.Map<ExpressionApplicationReferenceRepositoryModel>(dbEntity);
  }
}

/// <summary>
/// Properties left null add no predicate of their own.
/// </summary>
public sealed record ExpressionApplicationReferenceRepositoryFilter : IQueryFilter<ExpressionApplicationReference>
{
  public PropertyFilter<int>? ApplicationId { get; set; }

  public StringFilter? Title { get; set; }

  public PropertyFilter<int>? ExpressionId { get; set; }
  
  public CollectionFilter<int>? DataSetFieldIds { get; set; }
  
  public PropertyFilter<bool>? IsVariable { get; set; }
  
  public PropertyFilter<string>? UserId { get; set; }

  public IEnumerable<Expression<Func<ExpressionApplicationReference, bool>>> GetFilters()
  {
    var list = new List<Expression<Func<ExpressionApplicationReference, bool>>>();
    list.AddRange(this.Bind<ExpressionApplicationReference>(bindings =>
    {
      bindings.Add(ApplicationId, x => x.ApplicationId);
      bindings.Add(Title, x => x.Expression.Title);
      bindings.Add(ExpressionId, x => x.ExpressionId);
      bindings.Add(IsVariable, x => x.IsVariable);
      // UserId matches the owner of the linked application, not a column on the link itself.
      bindings.Add(UserId, x => x.Application.OwnerId);
    }));

    // The field id tests are built by hand because they look into the expression's FieldReferences
    // collection.
    if (DataSetFieldIds is not null)
    {
      // Each of Contains, ContainsAny and ContainsAll that has a value adds its own predicate.
      if (DataSetFieldIds.Contains.TryGetValue(out int value))
        list.Add(x => x.Expression.FieldReferences.Any(fr => fr.DataSetFieldId == value));

      // ContainsAny [3, 5] matches a link whose expression references field 3, field 5 or both.
      if (DataSetFieldIds.ContainsAny.TryGetValue(out IEnumerable<int>? values))
        list.Add(x => x.Expression.FieldReferences.Any(fr => values.Contains(fr.DataSetFieldId)));
      
      // ContainsAll [3, 5] matches only when the expression references both field 3 and field 5.
      if (DataSetFieldIds.ContainsAll.TryGetValue(out IEnumerable<int>? allValues))
        list.Add(x => allValues.All(val => x.Expression.FieldReferences.Any(fr => fr.DataSetFieldId == val)));
    }

    return list;
  }
}
