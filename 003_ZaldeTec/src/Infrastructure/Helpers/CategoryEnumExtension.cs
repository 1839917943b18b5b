using ZaldeTec.Core.Enums;
using System;
using System.Linq;

namespace ZaldeTec.Infrastructure.Helpers
{
    public static class CategoryEnumExtension
    {
        private static readonly int Max = Enum.GetValues(typeof(DataSourceCategory)).Cast<int>().Max();

        /// <summary>
        /// Folder (the file-folder category) always sorts last by taking the highest enum value.
        /// Categories above it move down by one to close the gap.
        /// </summary>
        public static int GetOrder(this DataSourceCategory dataSourceCategory)
        {
            if (dataSourceCategory == DataSourceCategory.Folder)
                return Max;
            else if (dataSourceCategory >= DataSourceCategory.Folder)
                return (int)(dataSourceCategory) - 1;
            else
                return (int)(dataSourceCategory);
        }

        public static bool IsFileSourceCategory(this DataSourceCategory category)
        {
            return category == DataSourceCategory.File || category == DataSourceCategory.Folder;
        }
    }
}
