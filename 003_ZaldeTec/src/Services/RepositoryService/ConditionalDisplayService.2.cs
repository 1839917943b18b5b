/*
 * Stores, reads and copies the conditional-display rule that links a dashboard item to a source
 * field. Saving looks up the item's stored rule and turns the view model's prefixed flat data key
 * into a field id through the field service. It then creates, deletes or updates the rule inside
 * one transaction scope. Reading turns the stored field key back into prefixed form for the view
 * model. Duplication walks an original-to-new item mapping, finds each original's rule, resolves
 * the same key among the new item's fields and creates a copy, throwing on repository failures
 * instead of returning an error result.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Models;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel.ConditionalFormatting.ConditionalDisplay;
using ZaldeTec.Services.Interfaces.RepositoryService;
using System.Transactions;

namespace ZaldeTec.Services.RepositoryService;

public sealed class ConditionalDisplayService : IConditionalDisplayService
{
    private readonly IConditionalDisplayRepository _conditionalDisplayRepository;
    private readonly IDashboardItemFieldService _dashboardItemFieldService;

    public ConditionalDisplayService(IConditionalDisplayRepository conditionalDisplayRepository,
        IDashboardItemFieldService dashboardItemFieldService)
    {
        _conditionalDisplayRepository = conditionalDisplayRepository;
        _dashboardItemFieldService = dashboardItemFieldService;
    }

    /// <summary>
    /// A null view model means "remove the rule". A view model with a source means "create or
    /// update". Success comes back when nothing is stored and no source was sent.
    /// </summary>
    public async Task<OperationResult> SaveAppliedDashboardItemConditionalDisplayAsync(
        ConditionalDisplayViewModel conditionalDisplayViewModel, int dashboardItemId,
        CancellationToken cToken = default)
    {
        var operationGetExistConditionalDisplay =
            await _conditionalDisplayRepository.GetAllWhereAsync(new ConditionalDisplayRepositoryFilter
            {
                DashboardItemId = new PropertyFilter<int>
                {
                    Equal = dashboardItemId
                }
            }, cToken);

        // Nothing is stored and nothing was sent, so the method returns success without any
        // repository write.
        if (operationGetExistConditionalDisplay.Status == StatusOperation.NotFound &&
            conditionalDisplayViewModel?.Source == null)
        {
            return OperationResult.Success();
        }

        // Mapping returns NotFound for a null view model or an unknown key, and only Error stops
        // here. So the result below can be null, and the update branch then falls back to the
        // stored field id.
        var operationConditionalDisplay =
            await MapToRepositoryModelAsync(conditionalDisplayViewModel, dashboardItemId, cToken);
        if (operationConditionalDisplay.Status == StatusOperation.Error)
        {
            return OperationResult.Error(operationConditionalDisplay.Exception);
        }

        var conditionalDisplay = operationConditionalDisplay.Result;

        // The Enabled flow option lets the ambient transaction follow the awaits below. Any return
        // before Complete disposes the scope without committing, so that branch's write is rolled
        // back.
        using var scope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);

        if (operationGetExistConditionalDisplay.Status == StatusOperation.NotFound)
        {
            var operationCreateConditionalDisplay =
                await _conditionalDisplayRepository.CreateAsync(conditionalDisplay, cToken);
            if (operationCreateConditionalDisplay.Status == StatusOperation.Error)
            {
                return OperationResult.Error(operationCreateConditionalDisplay.Exception);
            }

            scope.Complete();
            return OperationResult.Success();
        }

        // Only the first stored record is used, so one rule per item is assumed.
        var existConditionalDisplay = operationGetExistConditionalDisplay.Result[0];

        // The stored rule exists and the caller sent null, so the rule is deleted.
        if (operationGetExistConditionalDisplay.Status == StatusOperation.Success &&
            conditionalDisplayViewModel == null)
        {
            var operationDeleteConditionalDisplayById =
                await _conditionalDisplayRepository.DeleteByIdAsync(existConditionalDisplay.Id, cToken);
            if (operationDeleteConditionalDisplayById.Status == StatusOperation.Error)
            {
                return OperationResult.Error(operationDeleteConditionalDisplayById.Exception);
            }

            scope.Complete();
            return OperationResult.Success();
        }

        // The update carries only the item id and the field id. For example, a key with no
        // matching field maps to a null result, and the stored SourceFieldId is kept.
        var conditionalDisplayForUpdate = new DashboardItemConditionalDisplayRepositoryModel
        {
            DashboardItemId = dashboardItemId,
            SourceFieldId = conditionalDisplay?.SourceFieldId ?? existConditionalDisplay.SourceFieldId
        };

        var operationUpdateConditionalDisplay =
            await _conditionalDisplayRepository.UpdateAsync(existConditionalDisplay.Id, conditionalDisplayForUpdate,
                cToken);
        if (operationUpdateConditionalDisplay.Status == StatusOperation.Error)
        {
            return OperationResult.Error(operationUpdateConditionalDisplay.Exception);
        }

        scope.Complete();
        return OperationResult.Success();
    }

    /// <summary>
    /// An item without a rule gets an empty view model with a success status, not NotFound, so
    /// callers handle both cases the same way.
    /// </summary>
    public async Task<OperationResult<ConditionalDisplayViewModel>> GetByDashboardItemIdAsync(int itemId,
        CancellationToken cToken = default)
    {
        var operation = await _conditionalDisplayRepository.GetAllWhereAsync(new ConditionalDisplayRepositoryFilter
        {
            DashboardItemId = new PropertyFilter<int>
            {
                Equal = itemId
            }
        }, cToken);

        switch (operation.Status)
        {
            case StatusOperation.Error:
                return OperationResult.Error(operation.Exception);
            case StatusOperation.NotFound:
                return new OperationResult<ConditionalDisplayViewModel>(new ConditionalDisplayViewModel());
        }

        var conditionalDisplay = operation.Result[0];

        return new OperationResult<ConditionalDisplayViewModel>(new ConditionalDisplayViewModel
        {
            Source = conditionalDisplay.SourceFieldFlatDataKey.GetFlatDataKeyWithPrefix()
        });
    }
    /// <summary>
    /// Each key is an original item id and each value is that item's new copy. Only the rules
    /// actually created are returned, so items that are skipped leave no entry.
    /// </summary>
    public async Task<ICollection<ConditionalDisplayViewModel>> DuplicateDisplaysAsync(
        IReadOnlyDictionary<int, DashboardItem> originalToNewDashboardItemMapping,
        CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(originalToNewDashboardItemMapping);

        // An empty mapping returns at once without any repository calls.
        if (originalToNewDashboardItemMapping.Count == 0)
        {
            return [];
        }

        var duplicatedDisplays = new List<ConditionalDisplayViewModel>();

        foreach (var item in originalToNewDashboardItemMapping)
        {
            var operation = await _conditionalDisplayRepository.GetAllWhereAsync(new ConditionalDisplayRepositoryFilter
            {
                DashboardItemId = new PropertyFilter<int>
                {
                    Equal = item.Key
                }
            }, cToken);

            // NotFound skips the item. Another non-success status throws only when the operation
            // still carries a record, and otherwise skips the item silently.
            switch (operation.Status)
            {
                case StatusOperation.NotFound:
                    continue;
                case not StatusOperation.Success when operation.Result.FirstOrDefault() is { } conditional:
                    throw operation.Exception;
                case not StatusOperation.Success:
                    continue;
            }

            // Only one rule exists for each item in the current implementation. 
            var firstRule = operation.Result.FirstOrDefault();

            // The copy points at the field with the same key on the new item. It is null when the
            // new item has no such field, and then the item is skipped.
            var conditionalDisplayCopy = await CreateConditionalDisplayCopyAsync(firstRule, item.Value.Id, cToken);

            if (conditionalDisplayCopy == null)
            {
                continue;
            }

            // A failed create throws and stops the loop. No transaction scope is opened here, so
            // copies already created stay in place.
            var createOperation = await _conditionalDisplayRepository.CreateAsync(conditionalDisplayCopy, cToken);
            if (createOperation.Status != StatusOperation.Success)
            {
                throw createOperation.Exception;
            }

            duplicatedDisplays.Add(new ConditionalDisplayViewModel
            {
                Source = createOperation.Result.SourceFieldFlatDataKey.GetFlatDataKeyWithPrefix()
            });
        }

        return duplicatedDisplays;
    }

    /// <summary>
    /// Filters by the stripped key and by the new item's id together, so the copy references the
    /// new item's own field rather than the original's.
    /// </summary>
    private async Task<DashboardItemConditionalDisplayRepositoryModel> CreateConditionalDisplayCopyAsync(
        DashboardItemConditionalDisplayRepositoryModel conditionalDisplayRepositoryModel,
        int dashboardItemId,
        CancellationToken cToken = default)
    {
        var flatDataKey = conditionalDisplayRepositoryModel.SourceFieldFlatDataKey.GetFlatDataKeyWithoutPrefix();

        var operation = await _dashboardItemFieldService.GetAllWhereAsync(new DashboardItemFieldRepositoryFilter
        {
            FlatDataKey = new StringFilter
            {
                Equal = flatDataKey
            },
            DashboardItemId = new PropertyFilter<int>
            {
                Equal = dashboardItemId
            }
        }, cToken);

        // NotFound and a successful but empty result both give null. Other failures throw.
        // Otherwise the first matching field supplies SourceFieldId.
        return operation.Status switch
        {
            StatusOperation.NotFound => null,
            not StatusOperation.Success => throw operation.Exception,
            _ when operation.Result.FirstOrDefault() is { } field => new DashboardItemConditionalDisplayRepositoryModel
            {
                SourceFieldId = field.Id,
                DashboardItemId = dashboardItemId
            },
            _ => null
        };
    }

    /// <summary>
    /// The field lookup filters by flat data key alone, without the dashboard item. The first
    /// matching field's id becomes SourceFieldId.
    /// </summary>
    private async Task<OperationResult<DashboardItemConditionalDisplayRepositoryModel>> MapToRepositoryModelAsync(
        ConditionalDisplayViewModel conditionalDisplayViewModel,
        int dashboardItemId,
        CancellationToken cToken = default)
    {
        // Returns NotFound rather than Error, so Save goes on to its delete branch instead of
        // stopping.
        if (conditionalDisplayViewModel == null)
        {
            return OperationResult.NotFound();
        }

        var flatDataKey = conditionalDisplayViewModel.Source.GetFlatDataKeyWithoutPrefix();

        var operation = await _dashboardItemFieldService.GetAllWhereAsync(new DashboardItemFieldRepositoryFilter
        {
            FlatDataKey = new StringFilter
            {
                Equal = flatDataKey
            }
        }, cToken);

        return operation.Status switch
        {
            StatusOperation.Error => OperationResult.Error(operation.Exception),
            StatusOperation.NotFound => OperationResult.NotFound(),
            _ => OperationResult.Success(new DashboardItemConditionalDisplayRepositoryModel
            {
                SourceFieldId = operation.Result[0].Id,
                DashboardItemId = dashboardItemId
            })
        };
    }
}
