/*
 * Describes the restrictions applied to a dashboard, in one of three shapes. FullAccess has no
 * filters and is unrestricted. OmitOnly has no row filters but is still not full access. WithRls
 * carries row-level filters.
 */
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.Services.SectionAccess.Snapshots;

public sealed record DashboardRestrictionsSnapshot(
    List<DataFilterGroup> RlsFilters,
    bool IsRlsApplied,
    bool IsFullAccess) : ISectionAccessSnapshot
{
    /// <summary>
    /// Each call builds a new empty list, so snapshots never share one mutable filter list.
    /// </summary>
    public static DashboardRestrictionsSnapshot FullAccess()
        => new(new List<DataFilterGroup>(), IsRlsApplied: false, IsFullAccess: true);

    public static DashboardRestrictionsSnapshot OmitOnly()
        => new(new List<DataFilterGroup>(), IsRlsApplied: false, IsFullAccess: false);

    /// <summary>
    /// Stores the caller's list by reference, so later changes to that list show through this
    /// snapshot.
    /// </summary>
    public static DashboardRestrictionsSnapshot WithRls(List<DataFilterGroup> rlsFilters)
        => new(rlsFilters, IsRlsApplied: true, IsFullAccess: false);
}
