/*
 * Links a dashboard item, a filter and a data set field by their integer ids, keyed by its own Id.
 */
using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Repositories.RepositoryModel
{
    public sealed record DashboardItemFilterRepositoryModel : IEntity<int>
    {
        public int DashboardItemId { get; set; }
        public int FilterId { get; set; }
        public int DataSetFieldId { get; set; }
        public int Id { get; set; }
    }
}
