/*
 * Keeps dataset metadata rows, keyed by ETL table id, in the application database through Entity
 * Framework, and reads, replaces, deletes and copies them. Saving is a replace: any existing row
 * is deleted and committed first, then fresh metadata from the base class's
 * GetDataSetMetaInformationFromDbOrDefaultAsync is added. Reads and copies load the table-level
 * and field-level metadata together with the row. Most failures come back as error operation
 * results, but DeleteMetaInformationAsync logs and rethrows. ShouldMetaInformationBeSavedAsync
 * lets callers gate saving on the outcome of the latest data transfer job.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Factories.MetaInformation;
using ZaldeTec.Infrastructure.Mappers;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.MetaInformation;

namespace ZaldeTec.Services.MetaInformation.Implementation;

/// <summary>
///     Сервис для работы с метаинформацией таблиц DWH.
/// </summary>
public class DwhDataSetMetaInformationService :
    AbstractDataSetMetaInformationService,
    IStorableMetaInformationService<DataSetMetaInformationDTO>
{
    /// <summary>
    ///     Инициализирует сервис для работы с метаинформацией таблиц DWH.
    /// </summary>
    /// <param name="dbContext">Контекст базы данных.</param>
    /// <param name="dataBaseMetaInformationHandlerFactory">Фабрика для создания сервисов для работы с получением метаинформации о данных.</param>
    /// <param name="logger">Логгер.</param>
    public DwhDataSetMetaInformationService(
        ZaldeTecDatabaseContext dbContext,
        IDataBaseMetaInformationHandlerFactory dataBaseMetaInformationHandlerFactory,
        ILogger<DwhDataSetMetaInformationService> logger)
        : base(dbContext, dataBaseMetaInformationHandlerFactory, logger)
    {
    }

    /// <inheritdoc />
    public async Task<IOperationResult<DataSetMetaInformationDTO>> GetMetaInformationAsync(
        int datasetId,
        CancellationToken cancellationToken = default)
    {
        var existMetaInformationInStorage = await ExistMetaInformationAsync(datasetId, cancellationToken);

        // A missing row yields NotFound before any heavier query runs, and the null-forgiving
        // operator in the mapping call below relies on this check.
        if (!existMetaInformationInStorage)
        {
            return OperationResult.NotFound<DataSetMetaInformationDTO>();
        }

        // Both Includes are needed so the mapper receives the table and field metadata; this query
        // would not load them otherwise.
        var dataSetMetaInformation = await _dbContext.DataSetMetaInformations
            .Include(x => x.DataSetTableMetaInformation)
            .Include(x => x.DataSetFieldMetaInformations)
            .FirstOrDefaultAsync(info => info.EtlTableId == datasetId, cancellationToken);

        return OperationResult.Success(DataSetMetaInformationMapper.MapToStorableDataSetMetaInformationDto(dataSetMetaInformation!));
    }

    /// <inheritdoc />
    public async Task<bool> ShouldMetaInformationBeSavedAsync(int etlTableId, CancellationToken cToken = default)
    {
        // Only jobs for this table that have already started by the current UTC time count, and
        // the one with the greatest DateEnd is taken. For example, a Finished job ending at 10:00
        // and a Failed job ending at 12:00 give the Failed one, so the result is false.
        var dataTransferJobInfo = await _dbContext.DataTransferJobInfos
            .Where(w => w.EtlTableId == etlTableId && w.DateStart <= DateTime.UtcNow)
            .OrderBy(o => o.DateEnd)
            .LastOrDefaultAsync(cToken);

        // With no matching job the null-conditional gives null, which is not Finished, so the
        // answer is false.
        return dataTransferJobInfo?.Status == DataTransferJobStatus.Finished;
    }

    /// <inheritdoc />
    public async Task<IOperationResult<DataSetMetaInformationDTO>> SaveMetaInformationAsync(
        int dataSetId,
        CancellationToken cToken)
    {
        try
        {
            var existMetaInformationInStorage = await ExistMetaInformationAsync(dataSetId, cToken);

            if (existMetaInformationInStorage)
            {
                // DeleteMetaInformationAsync commits its own SaveChanges, so the old row is
                // already gone if any later step returns NotFound or an error.
                await DeleteMetaInformationAsync(dataSetId, cToken);
            }

            var dataSetMetaInformation = await GetDataSetMetaInformationFromDbOrDefaultAsync(dataSetId, cToken);

            if (dataSetMetaInformation is null)
            {
                // Returned when the base class could not produce metadata for this dataset; any
                // previous row has already been removed by this point.
                return OperationResult.NotFound<DataSetMetaInformationDTO>();
            }

            try
            {
                await _dbContext.AddAsync(dataSetMetaInformation, cToken);
                await _dbContext.SaveChangesAsync(cToken);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Saving metainformation to database error");
                return OperationResult.Error<DataSetMetaInformationDTO>(e);
            }

            return OperationResult.Success(DataSetMetaInformationMapper.MapToStorableDataSetMetaInformationDto(dataSetMetaInformation));
        }
        catch (Exception e)
        {
            // Catches errors from the existence check, the deletion (which logs before rethrowing)
            // and the metadata fetch, and returns them as results without logging here.
            return OperationResult.Error<DataSetMetaInformationDTO>(e);
        }
    }

    /// <inheritdoc />
    public async Task DeleteMetaInformationAsync(int datasetId, CancellationToken cancellationToken)
    {
        try
        {
            var dataSetMetaInformation = await _dbContext.DataSetMetaInformations
                .FirstOrDefaultAsync(info => info.EtlTableId == datasetId, cancellationToken);

            if (dataSetMetaInformation != null)
            {
                _dbContext.Remove(dataSetMetaInformation);
            }

            // SaveChanges runs even when no row was found, in which case it has nothing to write.
            await _dbContext.SaveChangesAsync(cancellationToken);
        }
        catch (Exception e)
        {
            _logger.LogError(e.Message);
            // Rethrowing keeps the original exception for callers; SaveMetaInformationAsync turns
            // it into an error result.
            throw;
        }
    }

    /// <inheritdoc />
    public Task<bool> ExistMetaInformationAsync(int datasetId, CancellationToken cancellationToken)
    {
        return _dbContext.DataSetMetaInformations
            .AnyAsync(info => info.EtlTableId == datasetId, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<IOperationResult> CopyMetaInformationAsync(
        int sourceTableId,
        int targetTableId,
        IReadOnlyDictionary<int, int> fieldsMapping,
        CancellationToken cToken)
    {
        try
        {
            // The source graph is read untracked, so only the clone added below is tracked and
            // inserted by SaveChanges, leaving the source rows unchanged.
            var sourceMetaInformation = await _dbContext.DataSetMetaInformations
                .AsNoTracking()
                .Include(x => x.DataSetTableMetaInformation)
                .Include(x => x.DataSetFieldMetaInformations)
                .FirstOrDefaultAsync(x => x.EtlTableId == sourceTableId, cToken);

            if (sourceMetaInformation is null)
            {
                return OperationResult.NotFound();
            }

            // The target table id and fieldsMapping are handed to CreateCopyForOtherEtlTable,
            // which builds the new entity graph for the target table.
            var clone = sourceMetaInformation.CreateCopyForOtherEtlTable(targetTableId, fieldsMapping);

            _dbContext.Add(clone);

            await _dbContext.SaveChangesAsync(cToken);

            return OperationResult.Success();
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }
}
