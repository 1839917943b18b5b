/*
 * Data settings entity with an int id, linked to one dashboard item field.
 */
using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Repositories.RepositoryModel.Interface;

public interface IDataSettingsRepositoryModel : IEntity<int>
{
    int DashboardItemFieldId{ get; set; }
}
