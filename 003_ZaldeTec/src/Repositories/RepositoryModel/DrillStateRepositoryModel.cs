/*
 * Stores one drill state for a dashboard item and field, with an optional data set field id and
 * title, as a mutable int-keyed record.
 */
using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Repositories.RepositoryModel;

public sealed record DrillStateRepositoryModel : IEntity<int>
{
    public int Id { get; set; }

    public int? DataSetFieldId { get; set; }

    public string? Title { get; set; }

    public int DashboardItemId { get; set; }

    public int DashboardItemFieldId { get; set; }
}
