/*
 * Reads and writes section access tables through the EF Core context and reports each outcome as
 * an OperationResult of Success, NotFound or Error instead of throwing. GetAsync has no try block
 * and relies on GetAllWhereAsync to catch exceptions; the other methods catch their own. Reads
 * load a table untracked with its fields, parameters, transformations, load scheduler,
 * relationship with both of its fields, and view settings. A private AutoMapper instance, built in
 * the constructor, maps those entities to repository models. Updates and relationship changes load
 * tracked entities, change them in place, and save them with SaveChangesAsync.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Automapper.Converters;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.ETL.LoadScheduler;
using ZaldeTec.Database.Entities.SectionAccess;
using ZaldeTec.Database.Models;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.RepositoryModel.Common;
using ZaldeTec.Repositories.RepositoryModel.SectionAccess;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.ViewModels.Relations;

namespace ZaldeTec.Repositories.Implementation.Applications;

/// <summary>
/// Служит для доступа к таблицам которые расположены в разделах доступа приложений
/// </summary>
public class SectionAccessTableRepository : ISectionAccessTableRepository
{
    /// <summary>
    /// One context instance serves every method; each write method calls SaveChangesAsync itself.
    /// </summary>
    private readonly ZaldeTecDatabaseContext _db;
    /// <summary>
    /// Mapper owned by this repository and built once per instance in the constructor, so these
    /// maps do not depend on any application-wide mapper configuration.
    /// </summary>
    private readonly IMapper              _localMapper;
    public SectionAccessTableRepository(ZaldeTecDatabaseContext db)
    {
        _db = db;

        var config = new MapperConfiguration(cfg =>
        {
            cfg.CreateMap<SectionAccessTableRepositoryModel, SectionAccessTable>();
            cfg.CreateMap<SectionAccessTable, SectionAccessTableRepositoryModel>();

            cfg.CreateMap<SectionAccessTableParameterRepositoryModel, SectionAccessTableParameter>()
               .ReverseMap();

            cfg.CreateMap<SectionAccessTableFieldRepositoryModel, SectionAccessTableField>()
               .ReverseMap();

            cfg.CreateMap<SectionAccessTableTransformationRepositoryModel, SectionAccessTableTransformation>()
               .ReverseMap();
            
            cfg.CreateMap<TransformParameters, TransformParameters>();

            // Open generic map: any NullableUpdateValue<T> source member that meets a T?
            // destination goes through NullableUpdateValueConverter<T>, whatever T is.
            cfg.CreateMap(typeof(NullableUpdateValue<>), typeof(Nullable<>))
               .ConvertUsing(typeof(NullableUpdateValueConverter<>));

            cfg.CreateMap<SectionAccessTableViewSettings, SectionAccessTableViewSettingsRepositoryModel>()
               .ReverseMap();

            // Each coordinate and size is copied only when the update supplies it. For example, an
            // update with only Width = 300 changes Width and keeps the stored X, Y and Height.
            cfg.CreateMap<UpdateSectionAccessTableViewSettingsRepositoryModel, SectionAccessTableViewSettings>()
               .ForMember(dest => dest.X, opt => opt.Condition(src => src.X != null))
               .ForMember(dest => dest.Y, opt => opt.Condition(src => src.Y != null))
               .ForMember(dest => dest.Width, opt => opt.Condition(src => src.Width != null))
               .ForMember(dest => dest.Height, opt => opt.Condition(src => src.Height != null));

            // ApplicationId is copied only when it has a value, and ViewSettings only when it is
            // not null, so leaving either out keeps the stored value. Other members are matched by
            // name with no condition.
            cfg.CreateMap<UpdateSectionAccessTableRepositoryModel, SectionAccessTable>()
               .ForMember(dest => dest.ApplicationId, opt => opt.Condition(src => src.ApplicationId.HasValue))
               .ForMember(dest => dest.ViewSettings, opt => opt.Condition(src => src.ViewSettings != null));

            cfg.CreateMap<SectionAccessTableLoadSchedulerRepositoryModel, SectionAccessTableLoadScheduler>()
               .ReverseMap();

            cfg.CreateMap<SectionAccessTableRelationshipRepositoryModel, SectionAccessTableRelationship>();
            // DataSetId comes from the related field's EtlTableId, so RelatedField must be loaded
            // when this map runs; both read methods include it.
            cfg.CreateMap<SectionAccessTableRelationship, SectionAccessTableRelationshipRepositoryModel>()
               .ForMember(dest => dest.DataSetId, opt => opt.MapFrom(src => src.RelatedField.EtlTableId));
        });
        _localMapper = config.CreateMapper();
    }
    public async Task<OperationResult<SectionAccessTableRepositoryModel>> CreateAsync(SectionAccessTableRepositoryModel entity, CancellationToken cToken = default)
    {
        try
        {
            var createdEntity = _localMapper.Map<SectionAccessTable>(entity);

            // The creation time is set here in UTC after mapping and replaces any value that came
            // from the input.
            createdEntity.CreateDate = DateTime.UtcNow;

            _db.SectionAccessTables.Add(createdEntity);

            await _db.SaveChangesAsync(cToken);

            // The entity is mapped back after saving so that the result carries the key the
            // database assigned.
            return OperationResult.Success(_localMapper.Map<SectionAccessTableRepositoryModel>(createdEntity));
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }
    public async Task<OperationResult<List<SectionAccessTableRepositoryModel>>> GetAllWhereAsync(SectionAccessTableRepositoryFilter filter, CancellationToken cToken = default)
    {
        try
        {
            // Relationship is included twice because each ThenInclude follows one path: the first
            // brings ReductionField and the second RelatedField. AsNoTracking means the returned
            // entities are not watched by the context.
            var queryableSectionAccessTables = _db.SectionAccessTables
                                                  .Include(x => x.Fields)
                                                  .Include(x => x.Parameters)
                                                  .Include(x => x.Transformations)
                                                  .Include(x => x.LoadScheduler)
                                                  .Include(x => x.Relationship)
                                                  .ThenInclude(x => x.ReductionField)
                                                  .Include(x => x.Relationship)
                                                  .ThenInclude(x => x.RelatedField)
                                                  .Include(x => x.ViewSettings)
                                                  .AsNoTracking();
            
            // The caller's filter is applied on top of the includes, so every match comes with the
            // full graph.
            var sectionAccessTables = await queryableSectionAccessTables.ApplyFilter(filter).ToListAsync(cToken);

            // An empty result is reported as NotFound rather than as an empty list, so a Success
            // always holds at least one table.
            return sectionAccessTables is { Count: 0 }
                       ? OperationResult.NotFound()
                       : OperationResult.Success(_localMapper.Map<List<SectionAccessTableRepositoryModel>>(sectionAccessTables));
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }
    public async Task<OperationResult> DeleteByIdAsync(int id, CancellationToken cToken = default)
    {
        try
        {
            // The table is loaded tracked and without related data, which is all that Remove
            // needs.
            var sectionAccessTable = await _db.SectionAccessTables.FirstOrDefaultAsync(f => f.Id == id, cToken);
            if (sectionAccessTable == null)
            {
                return OperationResult.NotFound();
            }

            _db.SectionAccessTables.Remove(sectionAccessTable);
            
            await _db.SaveChangesAsync(cToken);

            return OperationResult.Success();
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }
    public async Task<OperationResult<SectionAccessTableRepositoryModel>> GetByIdAsync(int id, CancellationToken cToken = default)
    {
        try
        {
            // Loads the same graph as GetAllWhereAsync, so the two mapped results have the same
            // shape; a change to one include list belongs in the other as well.
            var sectionAccessTable = await _db.SectionAccessTables.AsNoTracking()
                                              .Include(x => x.Fields)
                                              .Include(x => x.Parameters)
                                              .Include(x => x.Transformations)
                                              .Include(x => x.LoadScheduler)
                                              .Include(x => x.Relationship)
                                              .ThenInclude(x => x.ReductionField)
                                              .Include(x => x.Relationship)
                                              .ThenInclude(x => x.RelatedField)
                                              .Include(x => x.ViewSettings)
                                              .FirstOrDefaultAsync(x => x.Id == id, cToken);
            return sectionAccessTable == null
                       ? OperationResult.NotFound()
                       : OperationResult.Success(_localMapper.Map<SectionAccessTableRepositoryModel>(sectionAccessTable));
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }
    public async Task<OperationResult<SectionAccessTableRepositoryModel>> UpdateAsync(int id, UpdateSectionAccessTableRepositoryModel entity, CancellationToken cToken = default)
    {
        try
        {
            // The entity is loaded tracked, and ViewSettings is included so that the conditional
            // view-settings map and the save see the table's current settings.
            var updateEntity = await _db.SectionAccessTables
                                        .Include(x => x.ViewSettings)
                                        .FirstOrDefaultAsync(x => x.Id == id, cToken);

            if (updateEntity == null)
            {
                return OperationResult.NotFound();
            }

            // The input's Id is set to the stored key before mapping, so the name-matched copy
            // cannot point the tracked entity at a different row.
            entity.Id = updateEntity.Id;
            // Maps into the existing tracked entity, so the conditional members left out of the
            // input keep their stored values.
            _localMapper.Map(entity, updateEntity);

            // Update marks the entity and its reachable graph as modified, so every mapped column
            // is written, not just the ones that changed.
            _db.SectionAccessTables.Update(updateEntity);
            await _db.SaveChangesAsync(cToken);

            return OperationResult.Success(_localMapper.Map<SectionAccessTableRepositoryModel>(updateEntity));
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }

    /// <summary>
    /// The application's section access table (one per application): the first match, NotFound
    /// when the application has none.
    /// </summary>
    public async Task<IOperationResult<SectionAccessTableRepositoryModel>> GetAsync(int applicationId, CancellationToken cToken = default)
    {
        // Filters on an exact ApplicationId; the shared query loads the full graph for every
        // match.
        var result = await GetAllWhereAsync(new SectionAccessTableRepositoryFilter
        {
            ApplicationId = new() { Equal = applicationId }
        }, cToken);

        // Success from GetAllWhereAsync means the list is not empty, so index 0 exists; any
        // further matches are dropped. Any other status becomes Error and passes on the stored
        // exception.
        return result.Status switch
        {
            StatusOperation.Success => OperationResult.Success(result.Result[0]),
            StatusOperation.NotFound => OperationResult.NotFound<SectionAccessTableRepositoryModel>(),
            _ => OperationResult.Error<SectionAccessTableRepositoryModel>(result.Exception)
        };
    }

    /// <summary>
    /// Deletes the table's relationship. A table without one gives Success, a missing table
    /// NotFound.
    /// </summary>
    public async Task<IOperationResult> RemoveRelationshipAsync(int tableId, CancellationToken cToken = default)
    {
        try
        {
            // The relationship is included so that its existence can be checked and the loaded
            // instance removed.
            var table = await _db.SectionAccessTables
                                 .Include(x => x.Relationship)
                                 .FirstOrDefaultAsync(x => x.Id == tableId, cToken);
            if (table == null)
            {
                return OperationResult.NotFound();
            }

            if (table.Relationship == null)
            {
                return OperationResult.Success();
            }

            // Only the relationship row is removed; the table and its fields stay.
            _db.Remove(table.Relationship);
            await _db.SaveChangesAsync(cToken);

            return OperationResult.Success();
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }

    /// <summary>
    /// Links the table to a model field. Of the two input ids, the one that is a field of this
    /// table becomes the reduction field (the left one is tried first) and the other the related
    /// field; the position says on which side the reduction field stands. An existing relationship
    /// is updated in place, so a table never holds more than one.
    /// </summary>
    public async Task<IOperationResult> CreateOrUpdateRelationshipAsync(int tableId, SectionAccessTableRelationshipViewModel input,
        CancellationToken cToken = default)
    {
        try
        {
            // Fields are loaded to decide which input id belongs to this table; Relationship is
            // loaded so that an existing one is reused.
            var table = await _db.SectionAccessTables
                                 .Include(x => x.Fields)
                                 .Include(x => x.Relationship)
                                 .FirstOrDefaultAsync(x => x.Id == tableId, cToken);
            if (table == null)
            {
                return OperationResult.NotFound();
            }

            // A null Fields collection counts as no match. Example: table fields {5, 6}, Left = 9,
            // Right = 5 gives false, so the reduction field is 5, the related field is 9 and the
            // position is Right. When the left id is not a field of this table, the right id
            // becomes the reduction field without any further check.
            var reductionIsLeft = table.Fields?.Exists(x => x.Id == input.LeftFieldId) == true;
            // An existing relationship is already tracked, so the assignments below are saved
            // without calling Add.
            var relationship = table.Relationship ?? new SectionAccessTableRelationship { SectionAccessTableId = tableId };
            relationship.ReductionFieldId = reductionIsLeft ? input.LeftFieldId : input.RightFieldId;
            relationship.RelatedFieldId = reductionIsLeft ? input.RightFieldId : input.LeftFieldId;
            relationship.ReductionFieldPosition = reductionIsLeft ? ReductionFieldPosition.Left : ReductionFieldPosition.Right;

            // Only a newly built relationship has to be added to the context before saving.
            if (table.Relationship == null)
            {
                _db.Add(relationship);
            }

            await _db.SaveChangesAsync(cToken);

            return OperationResult.Success();
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }
}
