/*
 * Declares reading and saving of conditional formats for a dashboard item id, and copying them
 * onto new dashboard items.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Services.Interfaces;

public interface IConditionalFormatService
{
    Task<OperationResult<List<ConditionalFormatViewModel>>> GetAsync(int dashboardItemId, CancellationToken cToken = default);
    Task<OperationResult<List<ConditionalFormatViewModel>>> CreateOrUpdateAsync(int dashboardItemId, IEnumerable<ConditionalFormatViewModel> models, CancellationToken cToken = default);
    /// <summary>
    /// Takes a read-only map from int keys to DashboardItem entities and returns the duplicated
    /// format view models.
    /// </summary>
    Task<ICollection<ConditionalFormatViewModel>> DuplicateFormatsAsync(IReadOnlyDictionary<int, DashboardItem> originalToNewDashboardItemMapping, CancellationToken cToken = default);
}
