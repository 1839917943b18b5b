/*
 * Int-keyed repository model that refers to its dashboard item through the settable
 * DashboardItemId property.
 */
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Models;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Models.Enums;

namespace ZaldeTec.Repositories.Implementation.Dashboard;

public interface IDashboardItemDataSettingsRepositoryModel : IRepositoryModel<int>
{
    /// <summary>
    /// Каскадное обьединение с DashboardItem
    /// </summary>
    int DashboardItemId { get; set; }
}
