/*
 * Exposes dataset metadata as a DTO wrapped in an operation result. It reuses the base class
 * loader and caches the computed entity in the "DataSetMetaInformation" cache for five minutes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Caching;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Entities.MetaInformation;
using ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs;
using ZaldeTec.Infrastructure.Factories.MetaInformation;
using ZaldeTec.Infrastructure.Mappers;

namespace ZaldeTec.Services.MetaInformation.Implementation
{
	public class DirectDataSetMetaInformationService : AbstractDataSetMetaInformationService, IMetaInformationService<DataSetMetaInformationDTO>
	{
		private readonly ICacheService _memoryCache;
		/// <summary>
		/// Lifetime in minutes of each cached metadata entry.
		/// </summary>
		private readonly int _minutesLiveCache = 5;

		public DirectDataSetMetaInformationService(ZaldeTecDatabaseContext dbContext, IDataBaseMetaInformationHandlerFactory dataBaseMetaInformationHandlerFactory, ILogger<DirectDataSetMetaInformationService> logger, ICacheProvider cacheProvider)
			: base(dbContext, dataBaseMetaInformationHandlerFactory, logger)
		{
			_memoryCache = cacheProvider.GetCache("DataSetMetaInformation");
		}

		public async Task<IOperationResult<DataSetMetaInformationDTO>> GetMetaInformationAsync(int datasetId, CancellationToken cancellationToken = default(CancellationToken))
		{
			// Only DataSet entities are accepted here; an id that belongs to any other kind of ETL
			// table gives NotFound.
			DataSet dataSet = await _dbContext.DataSets.FirstOrDefaultAsync((DataSet set) => set.Id == datasetId, cancellationToken);
			if (dataSet == null)
			{
				return OperationResult.NotFound<DataSetMetaInformationDTO>();
			}
			// The key is the SHA-256 hash of the id and DateModified, such as "7_ " followed by
			// the date. Any change to the dataset's modification date produces a new key, so stale
			// statistics are not reused. Outside of such changes, entries expire after five
			// minutes.
			DataSetMetaInformation metaInformation = await _memoryCache.GetOrSetAsync(CryptographyHelper.GetSHA256StringHash($"{dataSet.Id}_ {dataSet.DateModified}"), (ICacheEntryContext ctx, CancellationToken ct) => GetDataSetMetaInformationFromDbOrDefaultAsync(datasetId, cancellationToken), TimeSpan.FromMinutes(_minutesLiveCache), null, cancellationToken);
			if (metaInformation == null)
			{
				// NotFound is also returned when the loader found no data source or the handler
				// produced no result.
				return OperationResult.NotFound<DataSetMetaInformationDTO>();
			}
			return OperationResult.Success(DataSetMetaInformationMapper.MapToStorableDataSetMetaInformationDto(metaInformation));
		}
	}
}
