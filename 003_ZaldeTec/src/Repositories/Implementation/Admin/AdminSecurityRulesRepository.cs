/*
 * Stores, reads and deletes AdminSecurityRule rows through the EF Core context and wraps each
 * outcome in an OperationResult. Any exception is caught and returned as an error result. Update
 * and delete first load the tracked row by id and return NotFound when it is absent. Creation
 * stamps a UTC date. Updates copy the caller's entity onto the loaded row through a private
 * same-type AutoMapper map.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ZaldeTec.Audit;
using ZaldeTec.Core;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.Admin;
using ZaldeTec.Repositories.Implementation.Applications;
using ZaldeTec.Repositories.Interfaces.Admin;

namespace ZaldeTec.Repositories.Implementation.Admin;

public sealed class AdminSecurityRulesRepository : IAdminSecurityRulesRepository
{
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IMapper _localMapper;

    public AdminSecurityRulesRepository(ZaldeTecDatabaseContext db)
    {
        _db = db;
        // Each repository instance builds its own mapper from the private profile alone, so
        // UpdateAsync gets a same-type map.
        var config = new MapperConfiguration(cfg => cfg.AddProfile<AdminSecurityRulesRepositoryProfile>());
        _localMapper = config.CreateMapper();
    }

    public async Task<OperationResult<AdminSecurityRule>> CreateAsync(AdminSecurityRule entity, CancellationToken cToken = default)
    {
        try
        {
            // Establecer la fecha de creación
            entity.DateCreated = DateTime.UtcNow;
            _db.AdminSecurityRules.Add(entity);
            await _db.SaveChangesAsync(cToken);
            // Add made the caller's instance tracked, so that same instance is returned after
            // saving.
            return OperationResult.Success(entity);
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }


    public async Task<OperationResult<AdminSecurityRule>> UpdateAsync(int id, AdminSecurityRule entity, CancellationToken cToken = default)
    {
        try
        {
            var updateEntity = await _db.AdminSecurityRules.FirstOrDefaultAsync(f => f.Id == id, cToken);

            if (updateEntity is null)
                return OperationResult.NotFound();

            // Copying the stored key onto the incoming entity means the map writes back the same
            // Id instead of the caller's value, such as 0 on a newly built object.
            entity.Id = updateEntity.Id;

            // Copies every mapped property onto the tracked row, DateCreated included, so the
            // stored creation date is replaced by whatever the caller's entity holds.
            _localMapper.Map(entity, updateEntity);
            _db.AdminSecurityRules.Update(updateEntity);
            await _db.SaveChangesAsync(cToken);
            return OperationResult.Success(updateEntity);
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }

    public async Task<OperationResult<AdminSecurityRule>> GetByIdAsync(int id, CancellationToken cToken = default)
    {
        try
        {
            // The result is not tracked, so later SaveChangesAsync calls on this context ignore
            // edits to it.
            var entity = await _db.AdminSecurityRules.AsNoTracking().FirstOrDefaultAsync(f => f.Id == id, cToken);
            return entity is null ? OperationResult.NotFound() : OperationResult.Success(entity);

        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }

    public OperationResult<IQueryable<AdminSecurityRule>> GetAllQueryable()
    {
        try
        {
            // Nothing runs against the database here, so query errors surface when the caller
            // enumerates, outside this try block.
            IQueryable<AdminSecurityRule> list = _db.AdminSecurityRules.AsQueryable();
            return OperationResult.Success(list);
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }

    public async Task<OperationResult<AdminSecurityRule>> DeleteByIdAsync(int id, CancellationToken cToken = default)
    {
        try
        {
            var deleteEntity = await _db.AdminSecurityRules.FirstOrDefaultAsync(f => f.Id == id, cToken);
            if (deleteEntity is null)
                return OperationResult.NotFound();

            // Remove needs the loaded, tracked row, so a missing id has already returned NotFound.
            _db.AdminSecurityRules.Remove(deleteEntity);
            await _db.SaveChangesAsync(cToken);

            return OperationResult.Success(deleteEntity);
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }

    private sealed class AdminSecurityRulesRepositoryProfile : Profile
    {
        public AdminSecurityRulesRepositoryProfile()
        {
            // A same-type map lets Map(source, destination) overwrite an existing instance in
            // place.
            CreateMap<AdminSecurityRule, AdminSecurityRule>();
        }
    }
}
