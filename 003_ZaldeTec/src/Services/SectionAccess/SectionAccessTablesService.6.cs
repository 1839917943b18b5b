/*
 * Copies one application's section access table to another application and reads an application's
 * access table data for a user context. CopyAsync loads the source table through GetAsync, then,
 * under one transaction, creates the target table, its optional relationship, its meta information
 * and its last successful transfer info, and duplicates its data warehouse table. Any failed step
 * returns early, so the commit is skipped and the finally block only disposes the transaction.
 * GetAccessTableDataAsync takes the table from the in-memory application data container when that
 * container holds the requested application, otherwise it uses GetAsync, and then hands the table
 * to an overload.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.BuildConfig;
using ZaldeTec.Core.DTOs.Application;
using ZaldeTec.Core.DTOs.SecureDataContainer;
using ZaldeTec.Core.DTOs.SectionAccessTables;
using ZaldeTec.Core.Operations;
using ZaldeTec.DataContexts.Configurations.Settings;
using ZaldeTec.DataTransfers.RepositoryModels.Reductions;
using ZaldeTec.DataWarehouseConnectionHandlers;
using ZaldeTec.Database.Entities.SectionAccess;
using ZaldeTec.Database.Entities.SystemAction;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.Exceptions.Exceptions;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.RepositoryModel.Magasins;
using ZaldeTec.Repositories.RepositoryModel.SectionAccess;
using ZaldeTec.Repositories.RepositoryModel.Users;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Services.AppModels;
using ZaldeTec.Services.AppModels.DTO;
using ZaldeTec.Services.AppModels.DTO.SectionAccess;
using ZaldeTec.Services.AppModels.ViewModel.SectionAccess;
using ZaldeTec.Services.Errors.Exceptions;
using ZaldeTec.Services.Errors.Handlers.Interfaces;
using ZaldeTec.Services.Interfaces;
using System.Collections.Concurrent;
using ZaldeTec.DatabaseQueryExecutor.Exceptions.Exceptions;
using ZaldeTec.Services.Errors.Handlers.Enums;
using ZaldeTec.DatabaseMetaInformation.BaseSerializableMetaInformation;
using ZaldeTec.SerializationTypes.Constants;
using ZaldeTec.Services.Interfaces.ETL;
using ModelFieldType = ZaldeTec.Core.Models.ModelField.ModelFieldType;
using SectionAccessMode = ZaldeTec.SerializationTypes.Enumerable.SectionAccess.SectionAccessMode;
using System.Linq;

namespace ZaldeTec.Services.SectionAccess;

/// <summary>
/// Сервис для работы с таблицами разграничения доступа
/// </summary>
public sealed partial class SectionAccessTablesService : ModelRelationshipsValidator,
    ISectionAccessTablesService
{
    /// <summary>
    /// Копирует данные таблицы разграничения доступа в целевую таблицу разграничения доступа.
    /// Копируются в том числе и null-значения.
    /// </summary>
    /// <param name="sourceApplicationId">Id приложения-источника</param>
    /// <param name="targetApplicationId">Id приложения, куда выполняется копирование</param>
    /// <param name="fieldsMapping">Словарь соответствия полей: ключ - Id поля-источника, значение
    /// - Id целевого поля. При точном соответствии, допускается передать пустой словарь</param>
    /// <param name="cToken">Маркер отмены</param>
    /// <returns>Операцию с целевой таблицей разграничения доступа в случае успеха</returns>
    public async Task<IOperationResult<SectionAccessTableRepositoryModel>> CopyAsync(int sourceApplicationId, int targetApplicationId,
        IReadOnlyDictionary<int, int> fieldsMapping, CancellationToken cToken)
    {
        // Only Error and NotFound are handled here; every other status falls through and the code
        // goes on to use the source result.
        var sourceTableOperation = await GetAsync(sourceApplicationId, cToken);
        switch (sourceTableOperation.Status)
        {
            case StatusOperation.Error: return OperationResult.Error<SectionAccessTableRepositoryModel>(
                sourceTableOperation.Exception);
            case StatusOperation.NotFound: return OperationResult.NotFound<SectionAccessTableRepositoryModel>();
        }

        // A null transaction means no transaction was opened here, so this method neither commits
        // nor disposes and leaves both to the caller.
        var transaction = await _transactionManager.BeginTransactionIfNotExistsAsync(cToken);

        try
        {
            // The record is cloned with Id reset so the repository inserts a new row. Fields are
            // rebuilt without Ids so they become new field rows. Relationship is cleared because
            // it refers to source field Ids; it is created separately once the target fields have
            // Ids.
            var targetModel = sourceTableOperation.Result with
            {
                Id = default,
                ApplicationId = targetApplicationId,
                Fields = sourceTableOperation.Result.Fields.Select(x => new SectionAccessTableFieldRepositoryModel()
                {
                    ColumnAlias = x.ColumnAlias,
                    ColumnName = x.ColumnName,
                    DataType = x.DataType
                }).ToList(),
                Relationship = null
            };
            // A failed create is returned unchanged, and the transaction stays uncommitted.
            var createTargetOperation = await _sectionAccessTableRepository.CreateAsync(targetModel, cToken);
            if (createTargetOperation.Status is not StatusOperation.Success)
            {
                return createTargetOperation;
            }

            var targetTable = createTargetOperation.Result!;

            if (sourceTableOperation.Result.Relationship is not null)
            {
                // The source reduction field is found by Id and then matched to its target copy by
                // ColumnAlias, because the target fields have new Ids. First throws if no field
                // matches.
                var reductionField = sourceTableOperation.Result.Fields.First(f =>
                    f.Id == sourceTableOperation.Result.Relationship.ReductionFieldId);
                // RelatedFieldId falls back to itself when fieldsMapping has no key for it, which
                // is why an empty dictionary works for an exact match. For example, with mapping
                // {5: 12}, field 5 becomes 12 and field 7 stays 7. ReductionFieldPosition is
                // copied as is.
                var newRelationship = new SectionAccessTableRelationshipRepositoryModel()
                {
                    ReductionFieldPosition = sourceTableOperation.Result.Relationship.ReductionFieldPosition,
                    RelatedFieldId = fieldsMapping.GetValueOrDefault(
                        sourceTableOperation.Result.Relationship.RelatedFieldId,
                        sourceTableOperation.Result.Relationship.RelatedFieldId),
                    SectionAccessTableId = targetTable.Id,
                    ReductionFieldId = targetTable.Fields.First(x => x.ColumnAlias == reductionField.ColumnAlias).Id
                };
                // A failed relationship create is turned into an Error result that carries the
                // repository's exception.
                var createTargetRelationshipOperation = await _relationshipRepository.CreateAsync(newRelationship,
                    cToken);
                if (createTargetRelationshipOperation.Status is not StatusOperation.Success)
                {
                    return OperationResult.Error<SectionAccessTableRepositoryModel>(
                        createTargetRelationshipOperation.Exception);
                }
            }

            // Only an Error status aborts the copy. NotFound and any other non-success status let
            // the copy continue.
            var copyMetaInformationOperation = await _dataSetMetaInformationService.CopyMetaInformationAsync(
                sourceTableOperation.Result.Id, targetTable.Id, targetTable.Fields.ToDictionary(
                    k => k.Id, v => v.Id), cToken);
            if (copyMetaInformationOperation.Status is StatusOperation.Error)
            {
                return OperationResult.Error<SectionAccessTableRepositoryModel>(
                    copyMetaInformationOperation.Exception);
            }

            // As with the meta information, only Error stops the copy here, so a source with no
            // successful transfer can still be copied.
            var copyMetaDataTransferInfos =
                await _dataTransferJobsInfosService.CopyLastSuccessDataTransferInfoAsync(
                    sourceTableOperation.Result.Id, targetTable.Id, cToken);
            if (copyMetaDataTransferInfos.Status is StatusOperation.Error)
            {
                return OperationResult.Error<SectionAccessTableRepositoryModel>(
                    copyMetaDataTransferInfos.Exception);
            }

            // The physical table copy runs last, after all repository rows exist, because the
            // warehouse table names are derived from the new target table Id.
            try
            {
                var sourceSectionAccessTableName =
                    DwhTableNameHelper.GetEtlTableName<SectionAccessTable>(sourceTableOperation.Result.Id);
                var targetSectionAccessTableName =
                    DwhTableNameHelper.GetEtlTableName<SectionAccessTable>(targetTable.Id);
                var sectionAccessTablesSchemaName = _databaseSettings.DataWarehouse.SectionAccessTablesSchemaName;
                var connectionHandler = await _dataConnectionHandlerFactory
                    .CreateDataWarehouseConnectionHandlerAsync();
                await connectionHandler.DuplicateTableAsync(sectionAccessTablesSchemaName,
                    sourceSectionAccessTableName, targetSectionAccessTableName, true, cToken);
            }
            catch (Exception ex)
            {
                // The original exception goes only to the log. The caller receives a new exception
                // with a localized message and no inner exception.
                _logger.LogError("An error occured while transferring data: {exception}", ex);
                return OperationResult.Error<SectionAccessTableRepositoryModel>(
                    new Exception(_localizer["Transfer"]));
            }

            // The commit happens only after every step, including the warehouse duplication, has
            // succeeded.
            if (transaction is not null)
            {
                await transaction.CommitAsync(cToken);
            }

            return OperationResult.Success(targetTable);
        }
        finally
        {
            if (transaction is not null)
            {
                // Runs on every exit path, including the early returns, so an uncommitted
                // transaction opened here is never left open.
                await transaction.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Получить данные таблицы разграничения доступа приложения с учётом контекста пользователя.
    /// Если приложение загружено в контейнер данных, таблица берётся из него.
    /// </summary>
    /// <param name="applicationId">Id приложения</param>
    /// <param name="userContext">Контекст пользователя</param>
    /// <param name="cToken">Маркер отмены</param>
    /// <returns>Операцию с данными таблицы разграничения доступа в виде <see cref="QueryResult"/></returns>
    public async Task<OperationResult<QueryResult>> GetAccessTableDataAsync(int applicationId,
        SectionAccessUserContext userContext, CancellationToken cToken)
    {
        SectionAccessTableDTO sectionAccessTable;
        // The null-conditional makes this false when no application is loaded, and the method then
        // falls back to reading through GetAsync.
        if (_applicationDataContainer.Application?.Id == applicationId)
        {
            // Only the first table in the container is used. An empty collection gives the default
            // value and produces the error below.
            sectionAccessTable = _applicationDataContainer.SectionAccessTables.FirstOrDefault();
            if (sectionAccessTable == default)
            {
                return (OperationResult<QueryResult>)OperationResult.Error(new InvalidOperationException(
                    $"Section access table is not found in application (id: {applicationId}) data container."));
            }
        }
        else
        {
            var getOperation = await GetAsync(applicationId, cToken);
            // Any non-success status, NotFound included, is reported as an Error that carries the
            // operation's exception.
            if (getOperation.Status is not StatusOperation.Success)
            {
                return (OperationResult<QueryResult>)OperationResult.Error(getOperation.Exception);
            }

            // Only the Id is filled in on this path, while the container path passes the
            // container's full DTO to the overload.
            sectionAccessTable = new SectionAccessTableDTO() { Id = getOperation.Result!.Id };
        }

        // Both paths end in the same overload, which builds the QueryResult for the given user
        // context.
        return await GetAccessTableDataAsync(sectionAccessTable, userContext, cToken);
    }
}
