/*
 * Contract for dashboard item extra hints: saving the hints applied to one item, identified by its
 * id, and listing stored hint records that match a repository filter, both cancellable.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Interface;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

public interface IDashboardItemExtraHintService
{
    Task<OperationResult> SaveAppliedDashboardItemExtraHintsAsync(int dashboardItemId, IExtraHints extraHintsValue, CancellationToken cToken = default);

    Task<IReadOnlyList<ExtraHintRepositoryModel>> GetAllWhereAsync(ExtraHintRepositoryFilter extraHintRepositoryFilter, CancellationToken cToken = default);
}
