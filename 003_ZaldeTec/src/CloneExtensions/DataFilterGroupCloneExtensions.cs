/*
 * Deep-copies a DataFilterGroup: JoinType is copied, each filter in DataFilters is replaced by its
 * own DeepCopy, and a null DataFilters list stays null.
 */
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.CloneExtensions
{
    public static class DataFilterGroupCloneExtensions
    {
        public static DataFilterGroup DeepCopy(this DataFilterGroup dataFilterGroup)
        {
            var copiedDataFilterGroup = new DataFilterGroup
            {
                JoinType = dataFilterGroup.JoinType,
                DataFilters = dataFilterGroup.DataFilters?.Select(df => df.DeepCopy()).ToList()
            };

            return copiedDataFilterGroup;
        }
    }
}
