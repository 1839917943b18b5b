using ZaldeTec.Database.Models.Interfaces;
using System.ComponentModel.DataAnnotations;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Models.Enums;
using ZaldeTec.Database.Models.Interfaces;

namespace ZaldeTec.Database.Entities;

/// <summary>
/// A connection to a source database, folder, file store or the data warehouse. Parameters hold
/// the connection settings as name/value pairs; DataSets are the datasets read from it.
/// </summary>
public class DataSource : IResourceWithOwner<int>
{
    [Key]
    public int Id { get; set; }

    [Required]
    public string Name { get; set; }

    public string? Description { get; set; }

    public DataSourceCategory Category { get; set; }

    public DataSourceType DataSourceType { get; set; }

    public AccessDataType AccessDataType { get; set; }

    /// <summary>
    /// Which ways of creating datasets the connection allows (AddDatasetCreationRestrictionToDataSource).
    /// </summary>
    public DatasetCreationRestriction DatasetCreationRestrictionType { get; set; }

    public string? LinkedServiceName { get; set; }

    public DateTime CreateDate { get; set; }

    public DateTime? UpdateDate { get; set; }

    public DateTime? LastUsedDate { get; set; }

    public string? ModifiedBy { get; set; }

    public string? OwnerId { get; set; }
    public ZaldeTecUser? Owner { get; set; }

    public List<DataSourceParameter> Parameters { get; set; } = [];

    public List<DataSet> DataSets { get; set; } = [];
}
