/*
 * Declares how reference lines of a dashboard item are read, saved and duplicated. Reads and
 * writes return view models inside an operation result, while duplication returns a plain
 * collection.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Models;

namespace ZaldeTec.Services.Interfaces;

public interface IReferenceLineService
{
    Task<OperationResult<IEnumerable<ReferenceLineViewModel>>> GetAsync(int dashboardItemId
        , CancellationToken cToken = default);

    Task<OperationResult<IEnumerable<ReferenceLineViewModel>>> CreateOrUpdateAsync(int dashboardItemId
        , IEnumerable<ReferenceLineViewModel> models, CancellationToken cToken = default);

    /// <summary>
    /// Takes a map from original dashboard item ids to their new DashboardItem objects and returns
    /// the reference line view models it produced.
    /// </summary>
    Task<ICollection<ReferenceLineViewModel>> DuplicateReferenceLineAsync(IReadOnlyDictionary<int, DashboardItem> originalToNewDashboardItemMapping
        , CancellationToken cToken = default);
}
