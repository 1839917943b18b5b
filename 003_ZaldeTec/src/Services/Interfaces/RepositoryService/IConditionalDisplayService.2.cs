/*
 * Saves and loads the conditional display of a dashboard item, and copies displays when items are
 * duplicated.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Models;

namespace ZaldeTec.Services.Interfaces.RepositoryService;

public interface IConditionalDisplayService
{
    Task<OperationResult> SaveAppliedDashboardItemConditionalDisplayAsync(ConditionalDisplayViewModel conditionalDisplayViewModel,
        int dashboardItemId, CancellationToken cToken = default);

    Task<OperationResult<ConditionalDisplayViewModel>>
        GetByDashboardItemIdAsync(int itemId, CancellationToken cToken = default);

    /// <summary>
    /// Takes a map from original to new dashboard items keyed by int; the nullable return allows
    /// null instead of a collection.
    /// </summary>
    Task<ICollection<ConditionalDisplayViewModel>?> DuplicateDisplaysAsync(IReadOnlyDictionary<int, DashboardItem> originalToNewDashboardItemMapping,
        CancellationToken cToken = default);
}
