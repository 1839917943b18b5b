/*
 * Synchronises the custom value configurations stored for one dashboard item with a new list.
 * Records are matched by their Type. Old records whose Type is missing from the new list are
 * deleted first. Each new record is then either created or handed to the updater, depending on
 * whether an old record shares its Type. All of this runs inside a transaction obtained from the
 * transaction manager. Creating a record also creates its own expression, or links to an existing
 * public formula when the record is only a reference.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.Implementation.Exppression;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.RepositoryService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;

namespace ZaldeTec.Services.RepositoryService;

public sealed class CustomValueConfigService : ICustomValueConfigService
{
    public CustomValueConfigService(
        IModifyExpressionService modifyExpressionService,
        ICustomValuesConfigsRepository customValuesConfigsRepository,
        IGetExpressionService getExpressionService,
        ICustomValueConfigUpdater customValueUpdater,
        ITransactionManager<ZaldeTecDatabaseContext> transactionManager,
        ILogger<CustomValueConfigService> logger,
        ITraceEventsLogger<TraceEventsLog> traceLogger)
    {
        _modifyExpressionService = modifyExpressionService;
        _customValuesConfigsRepository = customValuesConfigsRepository;
        _getExpressionService = getExpressionService;
        _customValueUpdater = customValueUpdater;
        _transactionManager = transactionManager;
        _logger = logger;
        _traceLogger = traceLogger;
    }

    public async Task<OperationResult<List<CustomValuesConfigsRepositoryModel>>> GetAllWhereAsync(
        CustomValuesConfigsRepositoryFilter filter, CancellationToken cToken = default)
    {
        // The trace scope covers the whole call and is disposed when the method returns.
        using var tScope = _traceLogger.DeriveTraceEventsLogScope<TraceEventsLog>(
            nameof(CustomValueConfigService) + "." + nameof(GetAllWhereAsync)
        );

        return OperationResult.Success(await _customValuesConfigsRepository.GetAllWhereAsync(filter, cToken));
    }

    public async Task<OperationResult> SaveAppliedCustomValueAsync(
        List<CustomValuesConfigsRepositoryModel> newCustomValueConfig,
        int applicationId, int dashboardItemId, CancellationToken cToken = default)
    {
        // The manager may return null instead of a transaction, so every commit and rollback below
        // is guarded, and happens only when a transaction was actually returned.
        await using var transaction = await _transactionManager.BeginTransactionIfNotExistsAsync(cToken);
        try
        {
            var filter = new CustomValuesConfigsRepositoryFilter
            {
                DashboardItemId = new PropertyFilter<int> { Equal = dashboardItemId }
            };
            var oldiCustomValueConfig = await _customValuesConfigsRepository.GetAllWhereAsync(filter, cToken);

            // Deletion runs before creates and updates. A null or empty new list therefore clears
            // every existing config for the item.
            await DeleteCustomValueConfigsAsync(oldiCustomValueConfig, newCustomValueConfig, cToken);

            if (newCustomValueConfig.IsNullOrEmpty())
            {
                if (transaction is not null)
                {
                    await transaction.CommitAsync(cToken);
                }
                return OperationResult.Success();
            }

            foreach (var newConfigModel in newCustomValueConfig)
            {
                // Matching is by Type only. If several old records share a Type, the first one
                // found is used for the update.
                var oldConfModel = oldiCustomValueConfig.FirstOrDefault(oldConfModel => oldConfModel.Type == newConfigModel.Type);

                var operationRes = oldConfModel is null
                    ? await CreateCustomValueAsync(newConfigModel, applicationId, cToken)
                    : await UpdateCustomValueAsync(newConfigModel, oldConfModel, applicationId, cToken);

                // Only an Exception status aborts the loop. It rolls back work already done for
                // earlier items in the list. Any other status lets the loop continue.
                if (operationRes.Status == StatusOperation.Exception)
                {
                    if (transaction is not null)
                    {
                        await transaction.RollbackAsync(cToken);
                    }
                    return OperationResult.Error(operationRes.Exception);
                }
            }

            if (transaction is not null)
            {
                await transaction.CommitAsync(cToken);
            }

            return OperationResult.Success();
        }
        catch (Exception ex)
        {
            if (transaction is not null)
            {
                await transaction.RollbackAsync(cToken);
            }
            // The incoming list is serialised into the log entry so the failed request can be
            // inspected. The rollback is done first.
            var payload = JsonSerializer.Serialize(newCustomValueConfig);
            _logger.LogError(ex, "Failed to save custom value configs in {ClassName}.{MethodName}. ApplicationId: {ApplicationId}, DashboardItemId: {DashboardItemId}, Payload: {Payload}",
                nameof(CustomValueConfigService),
                nameof(SaveAppliedCustomValueAsync),
                applicationId, dashboardItemId, payload
            );
            return OperationResult.Error(ex);
        }
    }

    /// <summary>
    /// Inserts one config row and sets its ExpressionId. For a non-reference record, a fresh
    /// expression is built from its formula fields. For a reference, the record's own Id is used as
    /// the expression id, but only if a public formula with that id exists; otherwise it is left
    /// null.
    /// </summary>
    private async Task<OperationResult> CreateCustomValueAsync(CustomValuesConfigsRepositoryModel customValue,
        int applicationId, CancellationToken cToken = default)
    {
        int? customValueExpressionId;

        if (customValue.IsExpressionReference is false)
        {
            var expressionOperation = await _modifyExpressionService.CreateExpressionAsync(
                new ExpressionRepositoryModel
                {
                    FormulaText = customValue.FormulaText,
                    IsSqlMode = customValue.IsSqlMode,
                    Title = customValue.Title,
                    SaveWithErrors = true,
                },
                applicationId,
                cToken
            );

            if (expressionOperation.Status == StatusOperation.Exception)
            {
                return OperationResult.Error(expressionOperation.Exception);
            }

            customValueExpressionId = expressionOperation.Result.Id;
        }
        else
        {
            // For references, customValue.Id is treated as the id of the referenced formula, not
            // as a config row id.
            customValueExpressionId = await _getExpressionService.IsPublicFormulaExistsAsync(customValue.Id, cToken)
                ? customValue.Id
                : null;
        }

        // The `with` expression produces a copy of the record with only ExpressionId replaced.
        // That copy is what gets stored.
        await _customValuesConfigsRepository.CreateAsync(customValue with
        {
            ExpressionId = customValueExpressionId
        }, cToken);

        return OperationResult.Success();
    }

    private Task<OperationResult> UpdateCustomValueAsync(
        CustomValuesConfigsRepositoryModel newCustomValue, CustomValuesConfigsRepositoryModel oldCustomValue,
        int applicationId, CancellationToken cToken)
    {
        return _customValueUpdater.UpdateAsync(
            newCustomValue, oldCustomValue, applicationId, cToken
        );
    }

    /// <summary>
    /// Removes old configs whose Type is absent from the new list. For example, old Types {A, B, C}
    /// and new Types {B, D} delete A and C. D is created later by the caller.
    /// </summary>
    private async Task DeleteCustomValueConfigsAsync(
        List<CustomValuesConfigsRepositoryModel> oldConfigs,
        List<CustomValuesConfigsRepositoryModel> newConfigs,
        CancellationToken cToken = default
    )
    {
        // Cancellation is checked up front, before any list work or repository call.
        cToken.ThrowIfCancellationRequested();

        var configsToDelete = newConfigs.IsNullOrEmpty()
            ? oldConfigs
            : oldConfigs.Where(old => !newConfigs.Any(newC => newC.Type == old.Type)).ToList();

        if (configsToDelete.Any() is false)
        {
            return;
        }

        // Only expressions owned by a config are deleted: those on non-reference records that have
        // an ExpressionId. Formulas that are only referenced are left in place.
        var expressionIds = configsToDelete
            .Where(conf => conf.IsExpressionReference is false && conf.ExpressionId.HasValue)
            .Select(conf => conf.ExpressionId!.Value).ToArray();
        if (expressionIds.Any())
        {
            await _modifyExpressionService.DeleteRangeWhereAsync(
                new ExpressionRepositoryFilter
                {
                    ExpressionId = new PropertyFilter<int> { ContainsIn = expressionIds }
                }, cToken
            );
        }

        // Config rows are deleted by their Id after their expressions, whether or not they had an
        // expression.
        var idsToDelete = configsToDelete.Select(conf => conf.Id).ToArray();
        await _customValuesConfigsRepository.DeleteAsync(idsToDelete, cToken);
    }

    /// <summary>
    /// All collaborators are injected through the constructor and never reassigned.
    /// </summary>
    private readonly IModifyExpressionService _modifyExpressionService;
    private readonly ICustomValuesConfigsRepository _customValuesConfigsRepository;
    private readonly IGetExpressionService _getExpressionService;
    private readonly ICustomValueConfigUpdater _customValueUpdater;
    private readonly ITransactionManager<ZaldeTecDatabaseContext> _transactionManager;
    private readonly ILogger<CustomValueConfigService> _logger;
    private readonly ITraceEventsLogger<TraceEventsLog> _traceLogger;
}
