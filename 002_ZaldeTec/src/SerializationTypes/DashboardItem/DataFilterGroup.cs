/*
 * Holds a list of data filter items with an optional join type, and can make a copy that shares no
 * filter items with the original.
 */
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes.DashboardItem;

namespace ZaldeTec.SerializationTypes.DashboardItem
{
    public sealed class DataFilterGroup : ICloneable<DataFilterGroup>
    {
        public DataFilterGroup() { }

        public DataFilterGroup(List<DataConfigItem> dataFilters)
        {
            DataFilters = dataFilters;
        }

        public List<DataConfigItem> DataFilters { get; set; }
        public JoinType? JoinType { get; set; }

        /// <summary>
        /// Each filter is copied through its own DeepCopy, and a null filter list stays null in the
        /// copy.
        /// </summary>
        public DataFilterGroup DeepCopy() =>
            new()
            {
                DataFilters = DataFilters?.Select(df => df.DeepCopy()).ToList(),
                JoinType = JoinType
            };
    }
}
