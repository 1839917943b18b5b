/*
 * Reads, stores, deletes and copies data-set meta-information rows keyed by EtlTableId, using the
 * EF Core context and logger held by the base class. Saving replaces any existing row: the old one
 * is deleted, a fresh entity is built by the base helper
 * GetDataSetMetaInformationFromDbOrDefaultAsync, and that entity is added and saved.
 * ShouldMetaInformationBeSavedAsync lets callers decide whether saving makes sense, based on the
 * latest started transfer job. Most outcomes come back as OperationResult NotFound, Success or
 * Error, but DeleteMetaInformationAsync logs and rethrows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.MetaInformation;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Factories.MetaInformation;
using ZaldeTec.Infrastructure.Mappers;

namespace ZaldeTec.Services.MetaInformation.Implementation;

public class DwhDataSetMetaInformationService:AbstractDataSetMetaInformationService,IStorableMetaInformationService<DataSetMetaInformationDTO>
{
    public DwhDataSetMetaInformationService(ZaldeTecDatabaseContext dbContext, IDataBaseMetaInformationHandlerFactory dataBaseMetaInformationHandlerFactory, ILogger<DwhDataSetMetaInformationService> logger)
            : base(dbContext, dataBaseMetaInformationHandlerFactory, logger)
    {
    }

    public async Task<IOperationResult<DataSetMetaInformationDTO?>> GetMetaInformationAsync(int datasetId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The existence check comes first so that an absent row gives NotFound rather than a
            // mapped null.
            bool exist = await ExistMetaInformationAsync(datasetId, cancellationToken);

            if (!exist)
                return OperationResult.NotFound<DataSetMetaInformationDTO?>();

            // Both includes are needed so the mapper sees the table and field meta-information,
            // not just the root row.
            var metaInformation = await _dbContext.DataSetMetaInformations
                .Include(info => info.DataSetTableMetaInformation)
                .Include(info => info.DataSetFieldMetaInformations)
                .FirstOrDefaultAsync(info => info.EtlTableId == datasetId, cancellationToken);

            return OperationResult.Success(DataSetMetaInformationMapper.MapToStorableDataSetMetaInformationDto(metaInformation));
        }
        catch (Exception e)
        {
            return OperationResult.Error<DataSetMetaInformationDTO?>(e);
        }
    }


    public async Task<bool> ShouldMetaInformationBeSavedAsync(int etlTableId, CancellationToken cToken = default)
    {
        // Of the jobs for this table that started by now (UTC), the one ordered last by DateEnd
        // decides. For example, jobs ending at 10:00 Finished and 11:00 Failed give Failed, so the
        // result is false. No matching job gives a null status and also false.
        var jobStatus = (await _dbContext.DataTransferJobInfos
                .Where(w => w.EtlTableId == etlTableId && w.DateStart <= DateTime.UtcNow)
                .OrderBy(o => o.DateEnd)
               .LastOrDefaultAsync(cToken))?.Status;

        return jobStatus.HasValue && jobStatus.Value == DataTransferJobStatus.Finished;
    }

    public async Task<IOperationResult<DataSetMetaInformationDTO?>> SaveMetaInformationAsync(int dataSetId, CancellationToken cToken)
    {
        try
        {
            // The delete saves on its own, so the old row is already gone even if building or
            // adding the new one fails later.
            if (await ExistMetaInformationAsync(dataSetId, cToken))
                await DeleteMetaInformationAsync(dataSetId, cToken);
            var metaInformation = await GetDataSetMetaInformationFromDbOrDefaultAsync(dataSetId, cToken);

            // The base helper returned nothing to store, so nothing is added.
            if (metaInformation is null)
            {
                return OperationResult.NotFound<DataSetMetaInformationDTO?>();
            }
            try
            {
                await _dbContext.AddAsync(metaInformation, cToken);
                await _dbContext.SaveChangesAsync(cToken);

            }
            catch (Exception e)
            {
                // Only this inner handler logs; failures earlier in the method reach the outer
                // catch unlogged.
                _logger.LogError(e, "Saving metainformation to database error");
                return OperationResult.Error<DataSetMetaInformationDTO?>(e);
            }

            return OperationResult.Success(metaInformation.MapToStorableDataSetMetaInformationDto());
        }
        catch (Exception e)
        {
            return OperationResult.Error<DataSetMetaInformationDTO?>(e);
        }
    }

    public async Task DeleteMetaInformationAsync(int datasetId,CancellationToken cancellationToken)
    {
        try
        {
            var metaInformationToDelete =
                await _dbContext.DataSetMetaInformations.FirstOrDefaultAsync(info => info.EtlTableId == datasetId, cancellationToken);

            // With no matching row, SaveChangesAsync below still runs and persists any other
            // changes the context is tracking.
            if (metaInformationToDelete is not null)
            {
                _dbContext.Remove(metaInformationToDelete);
            }

            await _dbContext.SaveChangesAsync(cancellationToken);
        }
        catch (Exception e)
        {
            // Only the message is logged, and the exception is rethrown with its stack so callers
            // such as SaveMetaInformationAsync handle it.
            _logger.LogError(e.Message);
            throw;
        }

    }

    public Task<bool> ExistMetaInformationAsync(int datasetId, CancellationToken cancellationToken) =>
        _dbContext.DataSetMetaInformations.AnyAsync(info => info.EtlTableId == datasetId,cancellationToken);

    public async Task<IOperationResult> CopyMetaInformationAsync(int sourceTableId, int targetTableId,
        IReadOnlyDictionary<int, int> fieldsMapping, CancellationToken cToken)
    {
        try
        {
            // AsNoTracking keeps the source out of the change tracker, so the copy is inserted as
            // a separate new entity. The includes make the table and field parts available to be
            // copied.
            var sourceEntity = await _dbContext.DataSetMetaInformations
                .AsNoTracking()
                .Include(x => x.DataSetTableMetaInformation)
                .Include(x => x.DataSetFieldMetaInformations)
                .FirstOrDefaultAsync(x => x.EtlTableId == sourceTableId, cToken);

            if (sourceEntity is null)
                return OperationResult.NotFound();

            // fieldsMapping is passed on to the copy. Unlike saving, no existing row for
            // targetTableId is deleted first.
            DataSetMetaInformation copiedEntity = sourceEntity.CreateCopyForOtherEtlTable(targetTableId, fieldsMapping);
            _dbContext.Add(copiedEntity);
            await _dbContext.SaveChangesAsync(cToken);
                
            return OperationResult.Success();
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }
}
