/*
 * Treats two dimension config items as equal when field id, id and title match, with the title
 * compared ordinally.
 */
namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfig;

public class DimensionDataConfigItemPropertiesComparer : IEqualityComparer<DimensionDataConfigItemProperties>
{
    public bool Equals(DimensionDataConfigItemProperties? x, DimensionDataConfigItemProperties? y)
    {
        // Null on either side, even both, counts as unequal.
        if (x == null || y == null)
        {
            return false;
        }
        return x.DashboardItemFieldId == y.DashboardItemFieldId
               && x.Id == y.Id
               && string.Equals(x.Title, y.Title, StringComparison.Ordinal);
    }

    /// <summary>
    /// Unset ids hash as their default value, and the ordinal title hash matches Equals.
    /// </summary>
    public int GetHashCode(DimensionDataConfigItemProperties obj) =>
        (((17 * 31) + obj.DashboardItemFieldId.GetValueOrDefault().GetHashCode()) * 31
         + obj.Id.GetValueOrDefault().GetHashCode()) * 31
        + (obj.Title?.GetHashCode(StringComparison.Ordinal) ?? 0);
}
