/*
 * Request shape for a named restriction in an application, pairing user security filters with RLS
 * and optional omit data-config filters.
 */
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.ViewModels.Restrictions;

public class RestrictionRequestViewModel
{
    public Guid ApplicationId { get; set; }

    public string Name { get; set; } = null!;

    public string? Description { get; set; }

    public bool IsEnabled { get; set; }

    /// <summary>
    /// Not defaulted, so if it is absent from the input it stays null.
    /// </summary>
    public IEnumerable<SecurityFilter> UserFilter { get; set; } = null!;

    public IEnumerable<DataConfigItem> RlsFilter { get; set; } = null!;

    public IEnumerable<DataConfigItem>? OmitFilter { get; set; }
}
