/*
 * Int-keyed data settings entity tied to one dashboard item field.
 */
using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Repositories.RepositoryModel.Interface;
public interface IDataSettingsRepositoryModel : IEntity<int> {
    int DashboardItemFieldId { get; set; }
}
