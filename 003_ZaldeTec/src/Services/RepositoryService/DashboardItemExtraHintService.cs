/*
 * Brings the stored extra hints of one dashboard item in line with an incoming set of hint keys,
 * and passes filtered hint reads through to the repository. The save path loads the item's fields
 * through the field service and then the hints attached to those fields. Inside one transaction it
 * deletes hints whose keys are no longer requested, then updates or creates one hint per requested
 * key. Each hint is tied to the field whose FlatDataKey matches its key, and its Order is that
 * key's position in CurrentKeys.
 */
using System.Transactions;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Interface;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;
using ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.RepositoryModel.Interface;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.Services.RepositoryService;

public class DashboardItemExtraHintService : IDashboardItemExtraHintService
{
    private readonly IDashboardItemFieldService _dashboardItemFieldService;
    private readonly IDashboardItemExtraHintRepository _repository;
    private readonly ITraceEventsLogger<TraceEventsLog> _traceLogger;

    public DashboardItemExtraHintService
    (
        IDashboardItemFieldService                       dashboardItemFieldService,
        IDashboardItemExtraHintRepository                repository,
        ITraceEventsLogger<TraceEventsLog> traceLogger
    )
    {
        _repository = repository;
        _traceLogger = traceLogger;
        _dashboardItemFieldService = dashboardItemFieldService;
    }

    public async Task<OperationResult> SaveAppliedDashboardItemExtraHintsAsync
    (
        int          dashboardItemId,
        IExtraHints? extraHintsValue,
        CancellationToken cToken = default
    )
    {
        // A null or empty hint set returns success before any read, so the existing hints are left
        // as they are rather than deleted.
        if (extraHintsValue?.ExtraHintsValue is null || extraHintsValue.ExtraHintsValue.IsNullOrEmpty())
        {
            return OperationResult.Success();
        }

        var dashboardItemFields = await _dashboardItemFieldService.GetAllWhereAsync
        (
            new DashboardItemFieldRepositoryFilter
            {
                DashboardItemId = new PropertyFilter<int>() { Equal = dashboardItemId }
            },
            cToken
        );
        // These field ids limit the hint query to hints belonging to this dashboard item.
        var dashboardItemFieldIds   = dashboardItemFields.Select(field => field.Id).ToArray();
        var existingExtraHints = await _repository.GetAllWhereAsync(new ExtraHintRepositoryFilter(dashboardItemFieldIds), cToken);

        // Async flow is enabled so the ambient transaction follows the awaits below. Any early
        // return or throw before Complete disposes the scope uncompleted and rolls back the
        // deletes, updates and creates made so far.
        using var scope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);

        // Keys are compared without their prefix, so the incoming keys are stripped once here and
        // reused below.
        var extraHintKeys = extraHintsValue.ExtraHintsValue.Select(e => ConditionalService.GetFlatDataKeyWithoutPrefix(e.Key)).ToArray();
        // Stored hints whose key is absent from the requested keys are the ones removed.
        var extraHintsForDelete = existingExtraHints.Where(e => !extraHintKeys.Contains(e.Key)).ToList();
        foreach (var extraHintForDelete in extraHintsForDelete)
        {
            var operationResultForDelete = await _repository.DeleteAsync(extraHintForDelete.Id, cToken);
            // Only an Exception status aborts the save; any other status moves on to the next
            // deletion.
            if (operationResultForDelete.Status == StatusOperation.Exception)
            {
                return OperationResult.Error(operationResultForDelete.Exception);
            }
        }

        // Fields with a null or empty FlatDataKey are skipped, and two fields sharing one key make
        // ToDictionary throw.
        var dashboardFieldsByKeys = dashboardItemFields!.Where(f => !f.FlatDataKey.IsNullOrEmpty()).ToDictionary(f => f.FlatDataKey!, f => f);
        foreach (var extraHintValue in extraHintKeys)
        {
            var existingExtraHint = existingExtraHints.FirstOrDefault(e => e.Key == ConditionalService.GetFlatDataKeyWithoutPrefix(extraHintValue));
            // A requested key with no matching field throws, which also leaves the transaction
            // uncompleted.
            if (!dashboardFieldsByKeys.TryGetValue(extraHintValue, out var dashboardFieldValue))
            {
                throw new DashboardItemFieldIsNotFoundException($"Field for {nameof(ExtraHint)} with {nameof(ExtraHintRepositoryModel.Key)}: [{extraHintValue}] is not found");
            }
            var fieldId = dashboardFieldValue.Id;

            if (existingExtraHint != null)
            {
                existingExtraHint.FieldId = fieldId;
                existingExtraHint.Key = ConditionalService.GetFlatDataKeyWithoutPrefix(extraHintValue);
                // Order is the zero-based index of the key in CurrentKeys after stripping
                // prefixes, compared ordinally. For CurrentKeys ["a", "b"] and key "b" it is 1,
                // and a key missing from CurrentKeys gives -1.
                existingExtraHint.Order = extraHintsValue.CurrentKeys.FindIndex(f => string.Equals(ConditionalService.GetFlatDataKeyWithoutPrefix(f), ConditionalService.GetFlatDataKeyWithoutPrefix(extraHintValue), StringComparison.Ordinal));

                var existingExtraHintUpdateResult = await _repository.UpdateAsync(existingExtraHint.Id, existingExtraHint, cToken);
                // Any status other than Exception counts as success and moves on to the next key.
                if (existingExtraHintUpdateResult.Status != StatusOperation.Exception)
                {
                    continue;
                }

                return OperationResult.Error(existingExtraHintUpdateResult.Exception);
            }
            // No stored hint had this key, so a new one is created for the matched field with the
            // same key and order rules as an update.
            var extraHint = new ExtraHintRepositoryModel()
            {
                Key = ConditionalService.GetFlatDataKeyWithoutPrefix(extraHintValue),
                FieldId = fieldId,
                Order = extraHintsValue.CurrentKeys.FindIndex(f => string.Equals(ConditionalService.GetFlatDataKeyWithoutPrefix(f), ConditionalService.GetFlatDataKeyWithoutPrefix(extraHintValue), StringComparison.Ordinal))
            };
            var createResult = await _repository.CreateAsync(extraHint, cToken);
            if (createResult.Status == StatusOperation.Exception)
            {
                return OperationResult.Error(createResult.Exception);
            }
        }
        // Commits only after every delete, update and create has returned without an Exception
        // status.
        scope.Complete();
        return OperationResult.Success();
    }

    public Task<IReadOnlyList<ExtraHintRepositoryModel>> GetAllWhereAsync(ExtraHintRepositoryFilter extraHintRepositoryFilter, CancellationToken cToken)
    {
        // The trace scope ends as soon as the repository's task is returned, which can be before
        // the query itself finishes.
        using (_traceLogger.DeriveTraceEventsLogScope($"{nameof(DashboardItemExtraHintService)}.{nameof(GetAllWhereAsync)}"))
        {
            ArgumentNullException.ThrowIfNull(extraHintRepositoryFilter);

            return _repository.GetAllWhereAsync(extraHintRepositoryFilter, cToken);
        }
    }
}
