/*
 * Holds a visualization's stored details as a mutable record keyed by an int Id: ownership,
 * creation and modification data, plus chart settings such as graph type, measure count and series
 * flag.
 */
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Repositories.RepositoryModel;

public sealed record VisualizationRepositoryModel : IRepositoryModel<int>
{
    public int Id { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    public string Icon { get; set; }

    public string OwnerId { get; set; }

    public DateTime DateCreated { get; set; }

    public string ModifiedBy { get; set; }

    /// <summary>
    /// Nullable, unlike DateCreated, so a modification date may be absent.
    /// </summary>
    public DateTime? DateModified { get; set; }

    public string Code { get; set; }

    public int MeasuresCount { get; set; }

    public bool HasSeries { get; set; }

    public GraphType GraphType { get; set; }
}
