/*
 * Stores section access tables in the EF Core database context and converts between entities and
 * repository models through a private AutoMapper configuration built in the constructor. The read
 * methods load a table untracked together with its fields, parameters, transformations, load
 * scheduler, relationship (with reduction and related fields) and view settings. Create stamps a
 * UTC creation date, and update overlays a partial update model onto the tracked entity before
 * saving. Every method catches exceptions and returns them as an error OperationResult instead of
 * throwing, and a missing row yields NotFound.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Automapper.Converters;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models.ETL.LoadScheduler;
using ZaldeTec.Models.SectionAccess;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.RepositoryModel.Common;
using ZaldeTec.Repositories.RepositoryModel.SectionAccess;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Repositories.Implementation.Applications;

public class SectionAccessTableRepository : 
    ISectionAccessTableRepository
{
    /// <summary>
    /// Shared by all methods; each SaveChangesAsync call commits the changes staged by that method
    /// only.
    /// </summary>
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IMapper _localMapper;
    public SectionAccessTableRepository(ZaldeTecDatabaseContext db)
    {
        _db = db;
        // A new mapper is built for every repository instance and knows only the maps below, so
        // mapping any other type pair fails at run time and surfaces as an error result.
        _localMapper = new MapperConfiguration(cfg =>
        {
            //Entity - Repository model
            cfg.CreateMap<SectionAccessTableRepositoryModel, SectionAccessTable>();
            cfg.CreateMap<SectionAccessTable, SectionAccessTableRepositoryModel>();
            
            //Parameter
            cfg.CreateMap<SectionAccessTableParameterRepositoryModel, SectionAccessTableParameter>().ReverseMap();
            cfg.CreateMap<SectionAccessTableFieldRepositoryModel, SectionAccessTableField>().ReverseMap();
            cfg.CreateMap<SectionAccessTableTransformationRepositoryModel, SectionAccessTableTransformation>().ReverseMap();
            
            cfg.CreateMap<TransformParameters, TransformParameters>();
            // Open generic map: any NullableUpdateValue<T> member that meets a T? member is
            // converted by NullableUpdateValueConverter<T>.
            cfg.CreateMap(typeof(NullableUpdateValue<>), typeof(Nullable<>)).ConvertUsing(typeof(NullableUpdateValueConverter<>));
            
            cfg.CreateMap<SectionAccessTableViewSettings, SectionAccessTableViewSettingsRepositoryModel>().ReverseMap();
            // The conditions make position and size a partial update: a null X, Y, Width or Height
            // keeps the stored value, so sending only Width = 300 changes the width and leaves the
            // other three untouched.
            cfg.CreateMap<UpdateSectionAccessTableViewSettingsRepositoryModel, SectionAccessTableViewSettings>()
                    .ForMember(dest => dest.X, opt => {
                        opt.Condition(src => src.X != null);
                    })
                    .ForMember(dest => dest.Y, opt => {
                        opt.Condition(src => src.Y != null);
                    })
                    .ForMember(dest => dest.Width, opt => {
                        opt.Condition(src => src.Width != null);
                    })
                    .ForMember(dest => dest.Height, opt => {
                        opt.Condition(src => src.Height != null);
                    });
            //Update
            cfg.CreateMap<UpdateSectionAccessTableRepositoryModel, SectionAccessTable>()
                .ForMember(dest => dest.ApplicationId, opt => {
                    // ApplicationId is copied only when it has a value and ViewSettings only when
                    // it is non-null; the other matching members have no condition here.
                    opt.Condition(src => src.ApplicationId.HasValue);
                })
                .ForMember(dest => dest.ViewSettings, opt => {
                    opt.Condition(src => src.ViewSettings != null);
                });
            
            cfg.CreateMap<SectionAccessTableLoadSchedulerRepositoryModel, SectionAccessTableLoadScheduler>().ReverseMap();
            
            cfg.CreateMap<SectionAccessTableRelationshipRepositoryModel, SectionAccessTableRelationship>();
            // DataSetId is read through RelatedField, so that navigation must be loaded, as both
            // read methods do with ThenInclude.
            cfg.CreateMap<SectionAccessTableRelationship, SectionAccessTableRelationshipRepositoryModel>()
                .ForMember(x => x.DataSetId,
                    opt => opt.MapFrom(src => src.RelatedField.EtlTableId) // this property will be used to get data from source property
                );
        }).CreateMapper();
    }
    public async Task<OperationResult<SectionAccessTableRepositoryModel>> CreateAsync(SectionAccessTableRepositoryModel entity, CancellationToken cToken = default)
    {
        try
        {
            var createdEntity = _localMapper.Map<SectionAccessTable>(entity);
            // Set after mapping, so any creation date supplied in the model is overwritten.
            createdEntity.CreateDate = DateTime.UtcNow;
            
            _db.SectionAccessTables.Add(createdEntity);
            await _db.SaveChangesAsync(cToken);
            
            // Mapped from the entity after saving so the result carries values set by SaveChanges,
            // such as a generated key.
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
            var entity = await _db.SectionAccessTables.AsNoTracking()
                .Include(x => x.Fields)
                .Include(x => x.Parameters)
                .Include(x => x.Transformations)
                .Include(x => x.LoadScheduler)
                .Include(x => x.Relationship)
                    .ThenInclude(x => x.ReductionField)
                .Include(x => x.Relationship)
                    .ThenInclude(x => x.RelatedField)
                .Include(x => x.ViewSettings)
                .ApplyFilter(filter)
                .ToListAsync(cToken);

            // An empty match is reported as NotFound rather than as a successful empty list, so
            // callers must read NotFound as "no rows matched the filter".
            if (entity != null && entity.Count == 0)
                return OperationResult.NotFound();
            
            return OperationResult.Success(_localMapper.Map<List<SectionAccessTableRepositoryModel>>(entity));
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
            // Loaded tracked and without navigations, because Remove needs a tracked entity.
            var entity = await _db.SectionAccessTables.FirstOrDefaultAsync(f => f.Id == id, cToken);

            if (entity == null)
            {
                return OperationResult.NotFound();
            }
            
            _db.SectionAccessTables.Remove(entity);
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
            // Uses the same include list as GetAllWhereAsync; keep the two in step so single and
            // list reads return the same shape.
            var entity = await _db.SectionAccessTables
                .AsNoTracking()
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

            if (entity == null)
                return OperationResult.NotFound();
            
            return OperationResult.Success(_localMapper.Map<SectionAccessTableRepositoryModel>(entity));
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }
    
    
    public async Task<OperationResult<SectionAccessTableRepositoryModel>> UpdateAsync(int id, UpdateSectionAccessTableRepositoryModel entity,
        CancellationToken cToken = default)
    {
        try
        {
            // Loaded tracked so the mapped changes are detected; ViewSettings is included so the
            // update mapping works against the stored view settings.
            var updateEntity = await _db.SectionAccessTables
                .Include(x => x.ViewSettings)
                .FirstOrDefaultAsync(x => x.Id == id, cToken);

            if (updateEntity == null)
            {
                return OperationResult.NotFound();
            }
            
            // Copies the stored key into the update model so the mapping writes the same Id back,
            // rather than changing the key of a tracked entity to whatever the caller sent.
            entity.Id = updateEntity.Id;
            
            // Maps into the existing entity, so members skipped by the conditions keep their
            // database values.
            _localMapper.Map(entity, updateEntity);
            
            _db.SectionAccessTables.Update(updateEntity);
            await _db.SaveChangesAsync(cToken);
            
            
            // Only ViewSettings was loaded, so the returned model holds the table's own values and
            // view settings but not its fields, parameters or other navigations.
            return OperationResult.Success(_localMapper.Map<SectionAccessTableRepositoryModel>(updateEntity));
            
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }
    
    
    
}
