using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Repositories.Implementation.Dashboard
{
    /// <summary>
    /// Модель репозитория для <see cref="DashboardItemDataSettings"/>
    /// </summary>
    public interface IDashboardItemDataSettingsRepositoryModel : IRepositoryModel<int>
    {
        /// <summary>
        /// Links these settings to their dashboard item by its int id.
        /// </summary>
        int DashboardItemId { get; set; }
    }
}
