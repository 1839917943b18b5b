using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.RepositoryModel.Interface;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Repositories.Interfaces.Dashboard;

/// <summary>
/// Dimensions and measures share IFieldRepositoryModel, but deletion is split by kind, so callers
/// must pick the matching delete method.
/// </summary>
public interface IDashboardItemFieldRepository : IUpdateRepositoryModel<IFieldRepositoryModel, int, IFieldRepositoryModel>,
    ICreateRepositoryModel<IFieldRepositoryModel, int, IFieldRepositoryModel>,
    IWhereFilterRepositoryCollection<DashboardItemFieldRepositoryFilter, int, List<IFieldRepositoryModel>>,
    IUpdateRangeRepositoryModel<IFieldRepositoryModel, int, IEnumerable<IFieldRepositoryModel>> {
    /// <summary>
    /// Replaces references to oldDataSetFieldId with newDataSetFieldId. The applicationId is passed
    /// as the scope of that change.
    /// </summary>
    Task UpdateDataSetFieldIdAsync(int oldDataSetFieldId, int newDataSetFieldId, int applicationId, CancellationToken cToken = default);
    /// <summary>
    /// Deletes a dimension from the database.
    /// </summary>
    /// <param name="id">The ID of the dimension to delete.</param>
    /// <param name="cToken">A cancellation token to signal the operation should be canceled.</param>
    Task DeleteDimensionAsync(int id, CancellationToken cToken = default);
    /// <summary>
    /// Deletes a measure from the database.
    /// </summary>
    /// <param name="id">The ID of the measure to delete.</param>
    /// <param name="cToken">A cancellation token to signal the operation should be canceled.</param>
    Task DeleteMeasureAsync(int id, CancellationToken cToken = default);
}
