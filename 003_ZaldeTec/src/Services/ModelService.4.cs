/*
 * Returns one page of data sets that could replace the ones linked to an application. The method
 * loads the application with its data-set links and stops early, with an audit warning, if the
 * application is missing or has no links. It then picks one of several strategy objects from the
 * application's query-builder flag, the number of linked data sets and their sources, and lets
 * that strategy run the paged, filtered query. Every outcome, including an exception, is written
 * to the security audit and returned as an operation result rather than thrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using ZaldeTec.Core.Constants;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Entities.ModelRelationships;
using ZaldeTec.Database.Entities.SectionAccess;
using ZaldeTec.Database.Extensions;
using ZaldeTec.DataHandlers;
using ZaldeTec.Exceptions.AppModels;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Repositories.RepositoryModel.SectionAccess;
using ZaldeTec.Services.AppModels.StrategiesForGettingDataSets;
using ZaldeTec.Services.Interfaces.AppModels;
using ZaldeTec.Services.SectionAccess;
using ZaldeTec.DTOs.ModelDTOs;
using ZaldeTec.ViewModels.Model;

namespace ZaldeTec.Services;

public sealed partial class ModelService
{
    /// <summary>
    /// Метод, возвращающий список датасетов, которые можно заменить в данной модели
    /// </summary>
    /// <param name="paramsForGettingDataSets">Параметры для получения датасетов</param>
    public async Task<IOperationResult<PagedList<DataSetForReplace>>> GetDataSetsForReplaceAsync(ParamsForGettingDataSetsForReplace paramsForGettingDataSets,
        CancellationToken cToken = default)
    {
        try
        {
            // The parameters object is deconstructed into the application id, the paging settings
            // and the search filter, which are handed on to the chosen strategy.
            var (appId, queryPaging, querySearchFilter) = paramsForGettingDataSets;

            // If this check throws, the catch below turns the exception into an error result.
            appId.ThrowIfDefaultOrNegativeIdentifier(default, nameof(appId));

            // The data-set links are included because the linked ids are read from them right
            // after the load.
            var app = await _db.Applications.Include(x => x.ApplicationDataSets)
                .FirstOrDefaultAsync(x => x.Id == appId, cToken);

            if (app is null)
            {
                await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.DataSetReceived,
                   ImportanceLevel.Warn, "dataSet", null, null, null,
                   "Failed", "Application is not found");

                return OperationResult.NotFound<PagedList<DataSetForReplace>>(
                    new ApplicationNotFoundException(appId));
            }

            var linkedDataSetsId = new List<int>();

            linkedDataSetsId.AddRange(app.ApplicationDataSets.Select(x => x.DataSetId));

            var dataSetsId = linkedDataSetsId.ToArray();

            // An application with no linked data sets has nothing to replace, so this case returns
            // an error result, not a not-found result.
            if (dataSetsId is { Length: 0 })
            {
                await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.DataSetReceived,
                  ImportanceLevel.Warn, "dataSet", null, null, null,
                  "Failed", "Application doesn't have data sets for replacement");

                return OperationResult.Error<PagedList<DataSetForReplace>>(
                    new ApplicationIsNotLinkedDataSetsException(appId));
            }

            IStrategyForGettingDataSetsForReplace strategy;

            // Applications on the new query builder use one strategy whatever the number of linked
            // data sets.
            if (app.UsedNewQueryBuilder)
            {
                strategy = new StrategyForApplicationUsedNewQueryBuilder(_db, _accessCheckerFacade, dataSetsId,
                    queryPaging, querySearchFilter);
            }
            else if (dataSetsId is { Length: 1 })
            {
                // With exactly one linked data set, a successful section-access table lookup
                // selects the DWH strategy, and a failed lookup selects the single-data-set
                // strategy.
                var sectionAccessTableResult = await _sectionAccessTablesService.GetAsync(appId, cToken);

                strategy = sectionAccessTableResult.IsSuccess
                    ? new StrategyForDataSetsFromDwh(_db, _accessCheckerFacade, dataSetsId, queryPaging, querySearchFilter)
                    : new StrategyForOneDataSetInModel(_db, _accessCheckerFacade, dataSetsId[0], queryPaging,
                        querySearchFilter);
            }
            else
            {
                // With two or more links, one linked direct data set whose source is outside the
                // DWH category is enough to choose the non-DWH strategy, which also takes appId.
                // For example, three links that all come from DWH sources lead to the DWH
                // strategy.
                var directDataSetsExists = await _db.ApplicationDataSets.AnyAsync(x =>
                    x.ApplicationId == appId && x.DataSet.IsDirect
                    && x.DataSet.DataSource.Category != DataSourceCategory.DWH, cToken);

                strategy = directDataSetsExists
                    ? new StrategyForDataSetsIsNotFromDwh(appId, _db, _accessCheckerFacade, dataSetsId, queryPaging,
                        querySearchFilter)
                    : new StrategyForDataSetsFromDwh(_db, _accessCheckerFacade, dataSetsId, queryPaging, querySearchFilter);
            }

            var result = await strategy.GetDataSetsForReplaceInModelAsync(cToken);

            // The success audit names the application by its name and ExternalId, not by its
            // database id.
            await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.DataSetReceived,
                ImportanceLevel.Info, "dataSet", app.Name,
                app.ExternalId.ToString(), null, "Success",
                $"Received all datasets for application (appId: {app.ExternalId})");

            return OperationResult.Success(result);
        }
        catch (Exception ex)
        {
            // The id is read from the parameters object because appId is declared inside the try
            // block and is out of scope here.
            _logger.LogError(ex,
                "An error occurred when getting data sets for replace in application with id {applicationId}",
                paramsForGettingDataSets.ApplicationId);

            await _auditService.AddSecurityAuditRecordErrorAsync(SecurityLoggableAction.DataSetReceived,
                "dataSet", null, null, null, ex.Message);

            // Exceptions are returned as error results instead of being rethrown, so this includes
            // a cancelled token.
            return OperationResult.Error<PagedList<DataSetForReplace>>(ex);
        }
    }
}
