/*
 * Contract for reading and saving a dashboard item's conditional formats. Filtered reads come back
 * as a list wrapped in an OperationResult, and saving goes through a single create-or-update call.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.Filters;
using ZaldeTec.Repositories.RepositoryModel.ConditionalFormatting;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Repositories.Interfaces.Dashboard;

public interface IDashboardItemConditionalFormatRepository : IWhereFilterRepository<DashboardItemConditionalFormatRepositoryFilter, int, OperationResult<List<ConditionalFormatOutputRepositoryModel>>> {
    /// <summary>
    /// Submits the whole set of input models against one dashboard item id and returns the output
    /// models wrapped in an OperationResult.
    /// </summary>
    Task<OperationResult<IEnumerable<ConditionalFormatOutputRepositoryModel>>> CreateOrUpdateAsync(int dashboardItemId, IEnumerable<ConditionalFormatInputRepositoryModel> models, CancellationToken cToken = default);
}
