/*
 * Reads, creates and updates DashboardItemTopN settings in the EF Core context, mapping between
 * entity and repository model with a mapper built from the nested profile. Every public method
 * wraps its work in try/catch and reports the outcome as an OperationResult instead of throwing.
 * That result is success with the mapped model, NotFound, or Error carrying the exception.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models.DataConfigsAdditional;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;
using DashboardItemTopN = ZaldeTec.Models.DataConfigsAdditional.DashboardItemTopN;

namespace ZaldeTec.Repositories.Implementation.Dashboard;

public sealed class DashboardItemTopNRepository : IDashboardItemTopNRepository
{
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IMapper _localMapper;

    public DashboardItemTopNRepository(ZaldeTecDatabaseContext db)
    {
        _db = db;
        var config = new MapperConfiguration(cfg =>
        {
            cfg.AddProfile<TopNRepositoryProfile>();
        });

        _localMapper = config.CreateMapper();
    }

    public async Task<OperationResult<List<TopNRepositoryModel>>> GetAllWhereAsync(TopNRepositoryFilter filter, CancellationToken cToken = default)
    {
        try
        {
            var dbResult = await _db.DashboardItemTopN
                .AsNoTracking()
                .Include(i => i.DashboardItemField)
                .AsQueryable()
                .ApplyFilter(filter)
                .ToListAsync(cToken);

            // An empty result is reported as NotFound, not as a success with an empty list.
            return dbResult.Count == 0 ? OperationResult.NotFound() : OperationResult.Success(_localMapper.Map<List<TopNRepositoryModel>>(dbResult));
        }
        catch (Exception e)
        {
            // This also catches OperationCanceledException, so a cancelled token yields an Error
            // result instead of a thrown cancellation.
            return OperationResult.Error(e);
        }
    }

    public async Task<OperationResult<TopNRepositoryModel>> CreateAsync(TopNRepositoryModel entity, CancellationToken cToken = default)
    {
        try
        {
            var addEntity = _localMapper.Map<DashboardItemTopN>(entity);

            _db.DashboardItemTopN.Add(addEntity);
            await _db.SaveChangesAsync(cToken);
            return OperationResult.Success(_localMapper.Map<TopNRepositoryModel>(addEntity));
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }

    public async Task<OperationResult<TopNRepositoryModel>> UpdateAsync(int id, TopNRepositoryModel entity, CancellationToken cToken = default)
    {
        try
        {
            var dbEntity = await _db.DashboardItemTopN.FirstOrDefaultAsync(f => f.Id == id, cToken);

            if (dbEntity == null)
                return OperationResult.NotFound();

            // Pins the model's Id to the stored key before mapping so the tracked entity's key is
            // not overwritten. This also changes the caller's model object.
            entity.Id = dbEntity.Id;

            // Copies every mapped member onto the tracked entity, so whatever the model holds,
            // including defaults or nulls, replaces the stored values.
            _localMapper.Map(entity, dbEntity);
            await _db.SaveChangesAsync(cToken);
            return OperationResult.Success(_localMapper.Map<TopNRepositoryModel>(dbEntity));
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }

    public sealed class TopNRepositoryProfile : Profile
    {
        public TopNRepositoryProfile()
        {
            CreateMap<TopNRepositoryModel, DashboardItemTopN>()
                .ReverseMap();
        }
    }
}
