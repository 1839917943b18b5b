using ZaldeTec.Core.Enums;
using ZaldeTec.SerializationTypes.Admin.Related;

namespace ZaldeTec.ViewModels.DataSet.AdminPageViewModels;

/// <summary>
/// A data set with the resources connected with it, for the admin page.
/// </summary>
public sealed class AdminDataSetRelatedViewModel : RelatedEntities
{
    public int Id { get; set; }

    public string Name { get; set; }

    public string? Description { get; set; }

    public DateTime? DateModified { get; set; }

    public DateTime CreateDate { get; set; }

    public bool IsDirect { get; set; }

    public int DataSourceId { get; set; }

    public string OwnerId { get; set; }

    public string? OwnerName { get; set; }

    public int? EtlLoadStatus { get; set; }

    public DateTime? EtlLoadedDateTime { get; set; }

    public DateTime? EtlPlanedDateTime { get; set; }

    /// <summary>
    /// Type of the data source, as its description (or name).
    /// </summary>
    public string? DataSourceType { get; set; }

    public DataSourceType DataSourceTypeId { get; set; }
}
