/*
 * Reads and writes restriction records through an Entity Framework Core context, converting
 * between the Restriction entity and RestrictionRepositoryModel in both directions. Single and
 * filtered reads eagerly load each restriction's Application and that application's Directory.
 * Update and delete first load the tracked entity by id, then change or remove it and save. Every
 * write method calls SaveChangesAsync itself, so each call commits on its own and nothing is
 * batched across calls.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Repositories.Interfaces.Restrictions;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Repositories.Implementation.Restrictions
{
    public class RestrictionRepository : IRestrictionRepository
    {
        /// <summary>
        /// The injected context is shared by every method, so all of them work against the same
        /// change tracker.
        /// </summary>
        private readonly ZaldeTecDatabaseContext _db;

        public RestrictionRepository(ZaldeTecDatabaseContext db)
        {
            _db = db;
        }

        public async Task<RestrictionRepositoryModel?> GetByIdAsync(int id, CancellationToken cToken = default)
        {
            // Unlike GetAllWhereAsync, this query tracks the entity it returns.
            Restriction? entity = await _db.Restrictions
                .Include(i => i.Application).ThenInclude(ti => ti.Directory)
                .FirstOrDefaultAsync(x => x.Id == id, cToken);
            
            // A missing id yields null here, whereas UpdateAsync and DeleteByIdAsync throw for the
            // same case.
            if (entity is null) return null;
            
            return MapToRepositoryModel(entity);
        }

        public async Task<List<RestrictionRepositoryModel>> GetAllWhereAsync(RestrictionsRepositoryFilter filter, CancellationToken cToken = default)
        {
            // The results are only mapped to models and never saved back, so AsNoTracking avoids
            // tracking them; the filter is applied by the ApplyFilter extension on the query.
            List<Restriction> entities = await _db.Restrictions
                .AsNoTracking()
                .Include(i => i.Application).ThenInclude(ti => ti.Directory)
                .ApplyFilter(filter)
                .ToListAsync(cToken);

            List<RestrictionRepositoryModel> repositories = entities.Select(MapToRepositoryModel).ToList();

            return repositories;
        }

        public async Task<RestrictionRepositoryModel> CreateAsync(RestrictionRepositoryModel entity, CancellationToken cToken = default)
        {
            // The model is built from the entity after saving, so values the database writes back
            // during SaveChangesAsync, such as a generated key, appear in the returned model.
            Restriction savedEntity = MapToEntity(entity);

            _db.Add(savedEntity);
            await _db.SaveChangesAsync(cToken);

            return MapToRepositoryModel(savedEntity);
        }

        public async Task<RestrictionRepositoryModel> UpdateAsync(int id, RestrictionRepositoryModel entity, CancellationToken cToken = default)
        {
            // This load has no Include, so the Application on the returned model is not loaded by
            // this query.
            Restriction? dbEntity = await _db.Restrictions.FirstOrDefaultAsync(x => x.Id == id, cToken);
            if (dbEntity is null) throw new InvalidOperationException(@$"Restriction with id {id.ToString()} does not exist");
            
            // DateCreated and CreatedBy are not copied, so the creation audit fields keep their
            // stored values; the id comes from the parameter, not from the model.
            dbEntity.ApplicationId = entity.ApplicationId;
            dbEntity.Name = entity.Name;
            dbEntity.Description = entity.Description;
            dbEntity.IsEnabled = entity.IsEnabled;
            dbEntity.UserFilter = entity.UserFilter;
            dbEntity.RlsFilter = entity.RlsFilter;
            dbEntity.OmitFilter = entity.OmitFilter;
            dbEntity.ModifiedBy = entity.ModifiedBy;
            dbEntity.DateModified = entity.DateModified;

            // Update marks the whole entity as modified, so every column is written, not only the
            // ones that changed.
            _db.Update(dbEntity);
            await _db.SaveChangesAsync(cToken);

            return MapToRepositoryModel(dbEntity);
        }

        public async Task<List<RestrictionRepositoryModel>> UpdateRangeAsync(IEnumerable<RestrictionRepositoryModel> models, CancellationToken cToken = default)
        {
            // Ids with no matching row are skipped without error, so the returned list can be
            // shorter than the input and follows query order rather than input order.
            List<int> ids = models.Select(s => s.Id).ToList();

            Restriction[] dbEntities = await _db.Restrictions
                .Where(r => ids.Contains(r.Id))
                .ToArrayAsync(cToken);

            foreach (Restriction dbEntity in dbEntities)
            {
                // With duplicate ids only the first matching model is applied; for inputs with ids
                // 5 and 5, row 5 gets the first model's values.
                RestrictionRepositoryModel entity = models.First(f => f.Id == dbEntity.Id);
                    
                dbEntity.ApplicationId = entity.ApplicationId;
                dbEntity.Name = entity.Name;
                dbEntity.Description = entity.Description;
                dbEntity.IsEnabled = entity.IsEnabled;
                dbEntity.UserFilter = entity.UserFilter;
                dbEntity.RlsFilter = entity.RlsFilter;
                dbEntity.OmitFilter = entity.OmitFilter;
                dbEntity.ModifiedBy = entity.ModifiedBy;
                dbEntity.DateModified = entity.DateModified;

                _db.Update(dbEntity);
            }
            // One SaveChangesAsync call sends all the loaded updates together.
            await _db.SaveChangesAsync(cToken);
        
            List<RestrictionRepositoryModel> repositories = dbEntities.Select(MapToRepositoryModel).ToList();
            return repositories;
        }

        public async Task DeleteByIdAsync(int id, CancellationToken cToken = default)
        {
            Restriction? dbEntity = await _db.Restrictions.FirstOrDefaultAsync(x => x.Id == id, cToken);
            // A missing id throws before anything is removed.
            if (dbEntity is null) throw new InvalidOperationException(@$"Restriction with id {id.ToString()} does not exist");
            
            _db.Remove(dbEntity);
            await _db.SaveChangesAsync(cToken);
        }

        /// <summary>
        /// The Application reference is assigned as is, so the model and the entity point to the
        /// same object.
        /// </summary>
        private RestrictionRepositoryModel MapToRepositoryModel(Restriction entity)
        {
            RestrictionRepositoryModel repositoryModel = new RestrictionRepositoryModel()
            {
                Id = entity.Id,
                Application = entity.Application,
                ApplicationId = entity.ApplicationId,
                Name = entity.Name,
                Description = entity.Description,
                IsEnabled = entity.IsEnabled,
                UserFilter = entity.UserFilter,
                RlsFilter = entity.RlsFilter,
                OmitFilter = entity.OmitFilter,
                DateCreated = entity.DateCreated,
                DateModified = entity.DateModified,
                CreatedBy = entity.CreatedBy,
                ModifiedBy = entity.ModifiedBy,
            };

            return repositoryModel;
        }

        /// <summary>
        /// Used only by CreateAsync; unlike the update paths, it also carries Id, DateCreated and
        /// CreatedBy from the model.
        /// </summary>
        private Restriction MapToEntity(RestrictionRepositoryModel model)
        {
            Restriction entity = new Restriction()
            {
                Id = model.Id,
                Application = model.Application,
                ApplicationId = model.ApplicationId,
                Name = model.Name,
                Description = model.Description,
                IsEnabled = model.IsEnabled,
                UserFilter = model.UserFilter,
                RlsFilter = model.RlsFilter,
                OmitFilter = model.OmitFilter,
                DateCreated = model.DateCreated,
                DateModified = model.DateModified,
                CreatedBy = model.CreatedBy,
                ModifiedBy = model.ModifiedBy,
            };

            return entity;
        }
    }
}
