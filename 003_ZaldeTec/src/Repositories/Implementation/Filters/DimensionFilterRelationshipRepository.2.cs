/*
 * Lists, creates and updates DimensionFilterRelationship rows, and wraps any exception in
 * OperationResult.Error. Listing applies a DimensionFilterRelationshipRepositoryFilter to an
 * untracked query and builds models by hand. Create and update go through a private AutoMapper
 * profile that maps both ways. Update loads the tracked entity first, copies the incoming model
 * onto it and lets SaveChangesAsync write the changes.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models.DataConfigsAdditional.Filters;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.Interfaces.DimensionFitler;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Repositories.Implementation.Filters;

public sealed class DimensionFilterRelationshipRepository(ZaldeTecDatabaseContext db) : IDimensionFilterRelationshipRepository
{
    private readonly ZaldeTecDatabaseContext _db = db;   
    private readonly IMapper _mapper = new MapperConfiguration(cfg => cfg.AddProfile<DimensionFilterRelationshipRepositoryProfile>()).CreateMapper();
    
    public async Task<OperationResult<List<DimensionFilterRelationRepositoryModel>>> GetAllWhereAsync(DimensionFilterRelationshipRepositoryFilter filter, CancellationToken cToken = default)
    {
        try
        {
            var items = await _db.DimensionFilterRelationships
                .AsNoTracking()
                .ApplyFilter(filter)
                .ToListAsync(cToken);

            // Models are built field by field here rather than through the mapper. A query with no
            // matches yields a successful empty list, not NotFound.
            return OperationResult.Success(items.Select(s => new DimensionFilterRelationRepositoryModel(
                Id: s.Id,
                LeftFilterId: s.LeftFilterId,
                RightFilterId: s.RightFilterId,
                JoinType: s.JoinType
            )).ToList());
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }

    public async Task<OperationResult<DimensionFilterRelationRepositoryModel>>
        CreateAsync(DimensionFilterRelationRepositoryModel entity, CancellationToken cToken = default)
    {
        try
        {
            var createEntity = _mapper.Map<DimensionFilterRelationship>(entity);
            _db.DimensionFilterRelationships.Add(createEntity);
            await _db.SaveChangesAsync(cToken);
            return OperationResult.Success(_mapper.Map<DimensionFilterRelationRepositoryModel>(createEntity));
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }

    public async Task<OperationResult<DimensionFilterRelationRepositoryModel>> UpdateAsync(int id,
        DimensionFilterRelationRepositoryModel entity, CancellationToken cToken = default)
    {
        try
        {
            // Loaded without AsNoTracking, so the change tracker sees the values mapped onto the
            // entity and SaveChangesAsync issues an update.
            var updateEntity = await _db.DimensionFilterRelationships.FirstOrDefaultAsync(f => f.Id == id, cToken);
            if (updateEntity == null)
                return OperationResult.NotFound();

            // Copies the model's matching members onto the tracked instance in place, so no second
            // entity is attached to the context.
            _mapper.Map(entity, updateEntity);
            await _db.SaveChangesAsync(cToken);

            return OperationResult.Success(_mapper.Map<DimensionFilterRelationRepositoryModel>(updateEntity));
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }

    private sealed class DimensionFilterRelationshipRepositoryProfile : Profile
    {
        public DimensionFilterRelationshipRepositoryProfile()
        {
            // ReverseMap lets one profile serve creation and update (model to entity) as well as
            // the returned results (entity to model).
            CreateMap<DimensionFilterRelationship, DimensionFilterRelationRepositoryModel>().ReverseMap();
        }
    }
}
