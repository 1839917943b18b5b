
/*
 * Read-only value record of a dashboard field; equality compares DataSetFieldIds by list
 * reference.
 */
namespace ZaldeTec.Core.DTOs.DashboardItemFields;

public readonly record struct DashboardItemFieldDTO(
    int Id,
    string Title,
    bool IsSystem,
    int DashboardItemId,
    string FlatDataKey,
    List<int> DataSetFieldIds);
