/*
 * Serves dataset meta information as an operation result and caches the computed value in a named
 * FusionCache for five minutes. It first checks that the dataset exists. It then keys the cache by
 * a SHA-256 hash of the dataset id and its modification date, so editing the dataset changes the
 * key and the next request recomputes through the base class. A missing dataset and a null
 * computation both yield NotFound.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZiggyCreatures.Caching.Fusion;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Infrastructure.Factories.MetaInformation;
using ZaldeTec.Models;
using ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Mappers;
using ZaldeTec.Core.Operations;
using IResult = ZaldeTec.Core.Operations.IOperationResult<ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs.DataSetMetaInformationDTO>;

namespace ZaldeTec.Services.MetaInformation.Implementation;

public class DirectDataSetMetaInformationService : AbstractDataSetMetaInformationService, IMetaInformationService<DataSetMetaInformationDTO>
{
    private readonly IFusionCache _memoryCache;
    /// <summary>
    /// Cache entry lifetime, in minutes, used in the GetOrSetAsync call.
    /// </summary>
    private readonly int _minutesLiveCache = 5;

    public DirectDataSetMetaInformationService(ZaldeTecDatabaseContext dbContext,
        IDataBaseMetaInformationHandlerFactory dataBaseMetaInformationHandlerFactory,
        ILogger<DirectDataSetMetaInformationService> logger,
        IFusionCacheProvider cacheProvider) : base(dbContext, dataBaseMetaInformationHandlerFactory, logger)
    {
        _memoryCache = cacheProvider.GetCache("DataSetMetaInformation");
    }

    public async Task<IResult> GetMetaInformationAsync(int datasetId, CancellationToken cancellationToken = default)
    {
        DataSet? dataset = await _dbContext.DataSets.FirstOrDefaultAsync(set => set.Id == datasetId, cancellationToken);

        if (dataset == null)
        {
            return OperationResult.NotFound<DataSetMetaInformationDTO>();
        }

        // For dataset 7, the hashed text is "7_ " followed by its DateModified. After a
        // modification, requests look up a new key, and the older entry is left to expire.
        string? cacheKey = CryptographyHelper.GetSHA256StringHash($"{dataset.Id}_ {dataset.DateModified}");

        // The factory delegate runs only when the key is absent from the cache; on a hit, the
        // stored value is returned without querying.
        var metaInformation =
            await _memoryCache.GetOrSetAsync(cacheKey,
                async (ctx, ct) => await GetDataSetMetaInformationFromDbOrDefaultAsync(datasetId, cancellationToken),
                TimeSpan.FromMinutes(_minutesLiveCache), token: cancellationToken);

        return metaInformation == null
            ? OperationResult.NotFound<DataSetMetaInformationDTO>()
            : OperationResult.Success(DataSetMetaInformationMapper.MapToStorableDataSetMetaInformationDto(metaInformation));
    }
}
