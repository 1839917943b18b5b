/*
 * Creates, reads, updates and deletes admin security rules through the database context, and
 * returns every outcome, including exceptions, as an OperationResult. Create and delete save at
 * once. Update loads the tracked row, copies the incoming values onto it with a private
 * self-to-self AutoMapper map, then saves. Reads by id skip change tracking, and GetAllQueryable
 * returns a query that has not run yet, for callers to extend.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models.Admin;
using ZaldeTec.Repositories.Interfaces.Admin;

namespace ZaldeTec.Repositories.Implementation.Admin
{
    public sealed class AdminSecurityRulesRepository
        : IAdminSecurityRulesRepository
    {
        private readonly ZaldeTecDatabaseContext _db;
        private readonly IMapper _localMapper;

        public AdminSecurityRulesRepository(ZaldeTecDatabaseContext db)
        {
            this._db = db;
            // Each instance builds its own mapper from the nested profile alone, so it knows only
            // the AdminSecurityRule-to-AdminSecurityRule map that UpdateAsync uses.
            var config = new MapperConfiguration(cfg => { cfg.AddProfile<AdminSecurityRulesRepositoryProfile>(); });
            _localMapper = config.CreateMapper();
        }

        public async Task<OperationResult<AdminSecurityRule>> CreateAsync(AdminSecurityRule entity,
            CancellationToken cToken = default)
        {
            try
            {
                // The creation time is set here in UTC and replaces any value the caller supplied.
                entity.DateCreated = DateTime.UtcNow;
                this._db.AdminSecurityRules.Add(entity);
                await this._db.SaveChangesAsync(cToken);
                return OperationResult.Success(entity);
            }
            catch (Exception ex)
            {
                return OperationResult.Error(ex);
            }
        }

        public async Task<OperationResult<AdminSecurityRule>> UpdateAsync(int id, AdminSecurityRule entity,
            CancellationToken cToken = default)
        {
            try
            {
                AdminSecurityRule? updateEntity = await this._db.AdminSecurityRules
                    .FirstOrDefaultAsync(f => f.Id == id, cToken);
                if (updateEntity == null)
                {
                    return OperationResult.NotFound();
                }

                // The incoming Id is set to the stored row's key before mapping, so copying
                // members cannot change the primary key; updating id 5 with a body carrying Id 0
                // still keeps 5.
                entity.Id = updateEntity.Id;
                _localMapper.Map(entity, updateEntity);
                this._db.AdminSecurityRules.Update(updateEntity);
                await this._db.SaveChangesAsync(cToken);
                return OperationResult.Success(updateEntity);
            }
            catch (Exception ex)
            {
                return OperationResult.Error(ex);
            }
        }

        public async Task<OperationResult<AdminSecurityRule>> GetByIdAsync(int id,
            CancellationToken cToken = default)
        {
            try
            {
                // With AsNoTracking the returned rule is detached, so this context will not save
                // edits made to it.
                AdminSecurityRule? getEntity = await this._db.AdminSecurityRules
                    .AsNoTracking()
                    .FirstOrDefaultAsync(f => f.Id == id, cToken);
                return getEntity == null
                    ? OperationResult.NotFound()
                    : OperationResult.Success(getEntity);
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
                // The query does not run here, so database errors show up only when the caller
                // enumerates it, outside this try block.
                return OperationResult.Success(this._db.AdminSecurityRules.AsQueryable());
            }
            catch (Exception ex)
            {
                return OperationResult.Error(ex);
            }
        }

        public async Task<OperationResult<AdminSecurityRule>> DeleteByIdAsync(int id,
            CancellationToken cToken = default)
        {
            try
            {
                // The row is loaded with tracking so Remove can mark it deleted; a missing id
                // returns NotFound before anything is saved.
                AdminSecurityRule? deleteEntity = await this._db.AdminSecurityRules
                    .FirstOrDefaultAsync(f => f.Id == id, cToken);
                if (deleteEntity == null)
                {
                    return OperationResult.NotFound();
                }

                this._db.AdminSecurityRules.Remove(deleteEntity);
                await this._db.SaveChangesAsync(cToken);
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
                CreateMap<AdminSecurityRule, AdminSecurityRule>();
            }
        }
    }
}
