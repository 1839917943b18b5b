using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Repositories.RepositoryModel.ConditionalFormatting.ConditionalDisplay;

/// <summary>
/// The field whose value decides whether a dashboard item is shown. SourceFieldFlatDataKey is
/// read from the source field and only filled on reads.
/// </summary>
public sealed record DashboardItemConditionalDisplayRepositoryModel : IRepositoryModel<int>
{
    public int Id { get; set; }
    public int DashboardItemId { get; set; }
    public int SourceFieldId { get; set; }
    public string? SourceFieldFlatDataKey { get; set; }
}

/// <summary>
/// The field whose value decides whether a reference line is shown. SourceFieldFlatDataKey is the
/// key the view model carries; it is read from the source field on reads.
/// </summary>
public sealed record ConditionalDisplayRepositoryModel : IRepositoryModel<int>
{
    public int Id { get; set; }
    public int SourceFieldId { get; set; }
    public string? SourceFieldFlatDataKey { get; set; }
}
