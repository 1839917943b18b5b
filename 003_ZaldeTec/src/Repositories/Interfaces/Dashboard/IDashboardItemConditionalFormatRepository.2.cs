/*
 * Conditional formats of dashboard items are read through a filter and written per dashboard item.
 * Input and output use separate model types, and each call is wrapped in an operation result.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.Filters;
using ZaldeTec.Repositories.RepositoryModel.ConditionalFormatting;

namespace ZaldeTec.Repositories.Interfaces.Dashboard;

public interface
    IDashboardItemConditionalFormatRepository :
        IWhereFilterRepository<DashboardItemConditionalFormatRepositoryFilter, int, OperationResult<System.Collections.Generic.List<ConditionalFormatOutputRepositoryModel>>>
{
    /// <summary>
    /// Creates or updates a batch of formats for one dashboard item in a single call. The result
    /// holds the resulting output models.
    /// </summary>
    Task<OperationResult<IEnumerable<ConditionalFormatOutputRepositoryModel>>> CreateOrUpdateAsync(int dashboardItemId,
        IEnumerable<ConditionalFormatInputRepositoryModel> models, CancellationToken cToken = default);
}
