/*
 * Reads data source parameters that match a filter, without change tracking, and maps each one to
 * a repository model that carries only Id and Value. The outcome is wrapped in an OperationResult,
 * and any exception from the query is returned as an Error instead of being thrown.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Repositories.Interfaces.DataSource;
using ZaldeTec.Repositories.RepositoryModel.DataSource;
using ZaldeTec.Core.Extensions;

namespace ZaldeTec.Repositories.Implementation.DataSource;

public sealed class DataSourceParameterRepository : IDataSourceParameterRepository
{
	private readonly ZaldeTecDatabaseContext _db;

	public DataSourceParameterRepository(ZaldeTecDatabaseContext db)
	{
		_db = db;
	}

	public async Task<OperationResult<List<DataSourceParameterRepositoryModel>>> GetAllWhereAsync(DataSourceParameterRepositoryFilter filter,CancellationToken cToken = default)
	{
		try
		{
			var result = await _db.DataSourceParameters.AsNoTracking().ApplyFilter(filter).ToListAsync(cToken);

			// The default for int is 0, so an empty match becomes NotFound, and a non-empty list
			// is projected.
			return result is not null && result.Count == default
				? OperationResult.NotFound()
				: OperationResult.Success(result.Select(s =>
					new DataSourceParameterRepositoryModel
					{
						Id = s.Id, Value = s.Value
					}).ToList());
		}
		catch (Exception ex)
		{
			return OperationResult.Error(ex);
		}
	}
}
