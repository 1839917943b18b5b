/*
 * Reads and deletes model relationship rows and converts them into repository models. The
 * constructor builds a mapper for this instance that fills the left and right data set ids from
 * each field's EtlTableId. Both read queries Include LeftField and RightField so that mapping has
 * data to read. GetAllWhereAsync and DeleteByIdAsync report failures through OperationResult,
 * while GetByIdAsync returns null for a missing row and lets exceptions reach the caller.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Entities.ModelRelationships;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.RepositoryModel;
using System.Linq.Expressions;
using System.Threading;

namespace ZaldeTec.Repositories.Implementation.Applications;

public sealed class ModelRelationshipRepository : IModelRelationshipRepository
{
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IMapper _localMapper;

    public ModelRelationshipRepository(ZaldeTecDatabaseContext db)
    {
        _db = db;
        // Apart from the two explicit ForMember rules, AutoMapper fills destination members from
        // source members with matching names.
        _localMapper = new MapperConfiguration(cfg =>
        {
            cfg.CreateMap<ModelRelationshipBase, ModelRelationshipRepositoryModel>()
                .ForMember(dest => dest.RightFieldDataSetId, opt => opt.MapFrom(src => src.RightField.EtlTableId))
                .ForMember(dest => dest.LeftFieldDataSetId, opt => opt.MapFrom(src => src.LeftField.EtlTableId));
        }).CreateMapper();
    }

    public async Task<OperationResult<List<ModelRelationshipRepositoryModel>>> GetAllWhereAsync(ModelRelationshipRepositoryFilter filter, CancellationToken cToken = default)
    {
        try
        {
            // The filter is applied after the Includes and AsNoTracking, so every row it keeps
            // comes with both fields loaded and is not tracked.
            var list = await _db.ModelRelationshipsBase.Include(x => x.LeftField)
                                                       .Include(x => x.RightField)
                                                       .AsNoTracking()
                                                       .ApplyFilter(filter)
                                                       .ToListAsync(cToken);
            // An empty result is reported as NotFound rather than as a Success with an empty list.
            return list is not null && list.Count == 0 ? OperationResult.NotFound() : OperationResult.Success(_localMapper.Map<List<ModelRelationshipRepositoryModel>>(list));
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }

    public async Task<OperationResult> DeleteByIdAsync(int id, CancellationToken cToken = default)
    {
        try
        {
            // The row is loaded with tracking so that Remove can mark it for deletion, and
            // SaveChangesAsync then commits the delete.
            var entityFromDb = await _db.ModelRelationshipsBase.FirstOrDefaultAsync(f => f.Id == id, cToken);
            if (entityFromDb is null)
            {
                return OperationResult.NotFound();
            }
            _db.Remove(entityFromDb);
            await _db.SaveChangesAsync(cToken);
            return OperationResult.Success();
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }

    public async Task<ModelRelationshipRepositoryModel> GetByIdAsync(int id, CancellationToken cToken = default)
    {
        var mr = await _db.ModelRelationshipsBase.Include(x => x.LeftField)
                                             .Include(x => x.RightField)
                                             .AsNoTracking()
                                             .FirstOrDefaultAsync(x => x.Id == id, cToken);
        // Stays null when no row has this id, so callers must check for null.
        ModelRelationshipRepositoryModel? ret = null;
        if (mr is not null)
        {
            ret = _localMapper.Map<ModelRelationshipRepositoryModel>(mr);
        }
        return ret;
    }
}
