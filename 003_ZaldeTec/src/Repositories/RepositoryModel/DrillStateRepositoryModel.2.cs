/*
 * Record that ties a titled drill state to a dashboard item and one of its fields. Its link to a
 * data set field is optional and may be null.
 */
using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Repositories.RepositoryModel
{
    public sealed record DrillStateRepositoryModel : IEntity<int>
    {
        public int Id { get; set; }

        public int? DataSetFieldId { get; set; }

        public string Title { get; set; } = default!;

        public int DashboardItemId { get; set; }
        public int DashboardItemFieldId { get; set; }
    }
}
