/*
 * Looks up data-warehouse data sources through the database context and decides whether a dataset
 * is served by the warehouse. The read-write lookup throws when no match exists, while the
 * read-only lookup returns null instead. UseDwh treats every non-direct dataset as
 * warehouse-backed and checks the category only for direct ones.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Enums;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Services;

/// <inheritdoc cref="IDwhService"/>
public sealed class DwhService : IDwhService
{
	private readonly ILogger<DwhService> _logger;
	private readonly ZaldeTecDatabaseContext _db;

	/// <inheritdoc cref="IDwhService"/>
	public DwhService(ILogger<DwhService> logger,
					  ZaldeTecDatabaseContext db)
	{
		_logger = logger;
		_db = db;
	}

	/// <inheritdoc cref="IDwhService.GetDwhReadAndWriteAsync"/>
	public async Task<DataSource> GetDwhReadAndWriteAsync(CancellationToken cToken = default)
	{
		// SingleOrDefaultAsync throws if several sources match the writable predicate, so exactly
		// one writable warehouse must exist; Parameters are eagerly loaded with it.
		DataSource? dataSource = await _db.DataSources.Include(s => s.Parameters)
												   .SingleOrDefaultAsync(DatasourceConditionsHelper.IsWritableDwhExpression, cToken)
												   .ConfigureAwait(false);
		if (dataSource != null) return dataSource;

		string message = "Data connection is not found: DataSetsService.GetDwhReadAndWriteAsync";
		_logger.LogError(message);
		throw new InvalidOperationException(message);
	}

	/// <inheritdoc cref="IDwhService.GetDwhReadOnlyAsync"/>
	public Task<DataSource?> GetDwhReadOnlyAsync(CancellationToken cToken = default)
	{
		// FirstOrDefaultAsync tolerates several read-only matches and returns the first, without
		// loading Parameters.
		return _db.DataSources.FirstOrDefaultAsync(DatasourceConditionsHelper.IsReadOnlyDwhExpression, cToken);
	}

	/// <inheritdoc cref="IDwhService.UseDwh"/>
	public bool UseDwh(DataSet dataset)
	{
		ArgumentNullException.ThrowIfNull(dataset);

		if (!dataset.IsDirect) return true;

		// If the navigation property is not loaded, the category is checked by querying on
		// DataSourceId; an unknown id yields false.
		return dataset.DataSource == null
				   ? _db.DataSources.Any(x => x.Id == dataset.DataSourceId && x.Category == DataSourceCategory.Dwh)
				   : dataset.DataSource.Category == DataSourceCategory.Dwh;
	}
}
