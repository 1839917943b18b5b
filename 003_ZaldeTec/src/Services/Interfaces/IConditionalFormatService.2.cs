/*
 * Declares reading and saving the conditional formats of a dashboard item by int id, and
 * duplicating formats across dashboard items.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Models;

namespace ZaldeTec.Services.Interfaces;

public interface IConditionalFormatService
{
    Task<OperationResult<List<ConditionalFormatViewModel>>> GetAsync(int dashboardItemId, CancellationToken cToken = default);
    Task<OperationResult<List<ConditionalFormatViewModel>>> CreateOrUpdateAsync(int dashboardItemId, IEnumerable<ConditionalFormatViewModel> models,
          CancellationToken cToken = default);
    /// <summary>
    /// Takes a read-only mapping from int keys to DashboardItem instances and returns the
    /// duplicated formats as a collection.
    /// </summary>
    Task<ICollection<ConditionalFormatViewModel>> DuplicateFormatsAsync(IReadOnlyDictionary<int, DashboardItem> originalToNewDashboardItemMapping,
          CancellationToken cToken = default);
}
