using ZaldeTec.Core.Enums;
using ZaldeTec.SerializationTypes.Admin.Related;

namespace ZaldeTec.ViewModels.DataSource.AdminPageViewModels;

/// <summary>
/// A data source with the resources connected with it, for the admin page.
/// </summary>
public sealed class AdminDataSourceRelatedViewModel : RelatedEntities
{
    public int Id { get; set; }

    public string Name { get; set; }

    public string? Description { get; set; }

    /// <summary>
    /// Type of the data source, as its description (or name).
    /// </summary>
    public string? DataSourceType { get; set; }

    public DataSourceType DataSourceTypeId { get; set; }

    public string OwnerId { get; set; }

    public string? OwnerName { get; set; }

    public DateTime CreateDate { get; set; }

    public DateTime? UpdateDate { get; set; }

    public int Category { get; set; }
}
