using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.RepositoryModel;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Interface;

/// <summary>
/// Saves extra hints for one dashboard item, chosen by its id, and lists stored hints through a
/// repository filter. Both calls can be cancelled.
/// </summary>
public interface IDashboardItemExtraHintService
    {
        /// <summary>
        /// Сохраняет ExtraHints для DashboardItem
        /// </summary>
        Task<OperationResult> SaveAppliedDashboardItemExtraHintsAsync(int dashboardItemId, IExtraHints extraHintsValue, CancellationToken cToken = default);

        /// <summary>
        /// Получение всех ExtraHint с фильтрацией по dataSource при указании
        /// </summary>
        Task<IReadOnlyList<ExtraHintRepositoryModel>> GetAllWhereAsync(ExtraHintRepositoryFilter extraHintRepositoryFilter, CancellationToken cToken = default);
    }
