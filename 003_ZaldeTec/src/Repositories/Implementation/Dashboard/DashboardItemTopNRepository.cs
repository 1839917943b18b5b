/*
 * Stores and reads dashboard top-N items through the Entity Framework context: filtered reads load
 * each row's field and convert rows to repository models, while creates and updates save at once.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.DataConfigsAdditional;
using ZaldeTec.Infrastructure.Mappers;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Repositories.Implementation.Dashboard
{
	public sealed class DashboardItemTopNRepository : IDashboardItemTopNRepository
	{
		private readonly ZaldeTecDatabaseContext _db;

		public DashboardItemTopNRepository(ZaldeTecDatabaseContext db) => _db = db;

		/// <summary>
		/// Filtering runs in the database query, but mapping to models happens in memory after
		/// ToListAsync.
		/// </summary>
		public async Task<List<TopNRepositoryModel>> GetAllWhereAsync(TopNRepositoryFilter filter, CancellationToken cToken = default)
			=> (await _db.DashboardItemTopN.AsNoTracking()
											   .Include( i => i.DashboardItemField )
											   .ApplyFilter( filter ).ToListAsync( cToken ))
			  .Select( x => x.MapToTopNRepositoryModel() ).ToList();

		public async Task<TopNRepositoryModel> CreateAsync(TopNRepositoryModel entity, CancellationToken cToken = default)
		{
			var addEntity = entity.MapToDashboardItemTopN();
			_db.DashboardItemTopN.Add( addEntity );
			await _db.SaveChangesAsync( cToken );

			return addEntity.MapToTopNRepositoryModel();
		}

		public async Task<TopNRepositoryModel> UpdateAsync(int id, TopNRepositoryModel entity, CancellationToken cToken = default)
		{
			// The row is loaded with tracking, so mapping onto it lets SaveChangesAsync write the
			// changes; an unknown id throws instead of inserting.
			var dbEntity = await _db.DashboardItemTopN.FirstOrDefaultAsync( f => f.Id == id, cToken );
			if( dbEntity is null )
			{
				throw new InvalidOperationException( "TopNRepositoryModel with id " + id + " does not exist." );
			}

			// The model's own Id is replaced by the stored one, so only the id argument selects
			// the row.
			entity.Id = dbEntity.Id;
			entity.Map( dbEntity );

			await _db.SaveChangesAsync( cToken );

			return dbEntity.MapToTopNRepositoryModel();
		}
	}
}
