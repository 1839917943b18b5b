/*
 * Declares the asynchronous contract for a dashboard item's conditional display settings: saving
 * them, reading them, and copying them when items are duplicated. Every call takes an optional
 * cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Services.Interfaces.RepositoryService;

public interface IConditionalDisplayService
{
    Task<OperationResult> SaveAppliedDashboardItemConditionalDisplayAsync(
        ConditionalDisplayViewModel conditionalDisplayViewModel,
        int dashboardItemId,
        CancellationToken cToken = default);

    Task<OperationResult<ConditionalDisplayViewModel>> GetByDashboardItemIdAsync(int itemId,
        CancellationToken cToken = default);


    /// <summary>
    /// The map is keyed by the original item id and gives the new DashboardItem entity for each, so
    /// copies can be tied to the new items.
    /// </summary>
    Task<ICollection<ConditionalDisplayViewModel>> DuplicateDisplaysAsync(
        IReadOnlyDictionary<int, DashboardItem> originalToNewDashboardItemMapping, CancellationToken cToken = default);
}
