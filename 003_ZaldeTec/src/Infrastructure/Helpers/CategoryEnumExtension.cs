using ZaldeTec.Core.Enums;
using System;
using System.Linq;

namespace ZaldeTec.Infrastructure.Helpers
{
    public static class CategoryEnumExtension
    {
        private static readonly int Max = Enum.GetValues(typeof(DataSourceCategory)).Cast<int>().Max();

        /// <summary>
        /// ExportedData always sorts last by taking the highest enum value. Categories above it
        /// move down by one to close the gap. Example: ExportedData=3, Max=5 gives 4→3, 5→4,
        /// ExportedData→5.
        /// </summary>
        public static int GetOrder(this DataSourceCategory dataSourceCategory)
        {
            if (dataSourceCategory == DataSourceCategory.ExportedData)
                return Max;
            else if (dataSourceCategory >= DataSourceCategory.ExportedData)
                return (int)(dataSourceCategory) - 1;
            else
                return (int)(dataSourceCategory);
        }

        public static bool IsFileSourceCategory(this DataSourceCategory category)
        {
            return category == DataSourceCategory.File || category == DataSourceCategory.ExportedData;
        }
    }
}
