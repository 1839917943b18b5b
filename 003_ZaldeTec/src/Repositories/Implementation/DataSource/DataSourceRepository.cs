/*
 * Reads only the dataset creation restriction column of one data source by id. The cast to the
 * nullable enum inside the projection lets a missing row come back as null instead of the enum's
 * default.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Repositories.Interfaces.DataSource;

namespace ZaldeTec.Repositories.Implementation.DataSource;

public sealed class DataSourceRepository : IDataSourceRepository
{
	private readonly ZaldeTecDatabaseContext _db;

	public DataSourceRepository(ZaldeTecDatabaseContext db)
	{
		_db = db;
	}

	public Task<DatasetCreationRestriction?> GetRestrictionByIdAsync(int id, CancellationToken cToken = default)
	{
		// Returns null for an unknown id.
		return _db.DataSources.Where(s => s.Id == id).Select(s => (DatasetCreationRestriction?)s.DatasetCreationRestrictionType).FirstOrDefaultAsync(cancellationToken: cToken);
	}
}
