/*
 * Pairs the fields a model preview may show with any row-level filters to apply. Without RLS, the
 * snapshot gets a fresh empty filter list instead of null.
 */
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.Services.SectionAccess.Snapshots;

public sealed record ModelPreviewRestrictionsSnapshot(
    List<DataSetFieldDTO> VisibleFields,
    List<DataFilterGroup> RlsFilters) : ISectionAccessSnapshot
{
    public static ModelPreviewRestrictionsSnapshot WithoutRls(List<DataSetFieldDTO> visibleFields)
        => new(visibleFields, new List<DataFilterGroup>());

    /// <summary>
    /// Both lists are kept by reference, not copied.
    /// </summary>
    public static ModelPreviewRestrictionsSnapshot WithRls(List<DataSetFieldDTO> visibleFields, List<DataFilterGroup> rlsFilters)
        => new(visibleFields, rlsFilters);
}
