using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Repositories.RepositoryModel;

/// <summary>
/// A row-level restriction of an application as the repository hands it out: the stored columns
/// one to one, plus the application when it was loaded with the row.
/// </summary>
public sealed record RestrictionRepositoryModel : IRepositoryModel<int>
{
    public int Id { get; set; }
    public int ApplicationId { get; set; }
    public Application Application { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public bool IsEnabled { get; set; }
    public IEnumerable<SecurityFilter> UserFilter { get; set; }
    public IEnumerable<DataConfigItem> RlsFilter { get; set; }
    public IEnumerable<DataConfigItem> OmitFilter { get; set; }
    public DateTime? DateCreated { get; set; }
    public DateTime? DateModified { get; set; }
    public string CreatedBy { get; set; }
    public string ModifiedBy { get; set; }
}
