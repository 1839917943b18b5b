/*
 * Dimension roles; four members carry Description strings such as "from" and "categories_x", and
 * the rest have none.
 */
using System.ComponentModel;

namespace ZaldeTec.Core.Enums.DataConfigs
{
    public enum DimensionType
    {
        Categories,
        Series,
        Columns,
        Rows,
        Longitudes,
        Latitudes,
        Labels,
        
        [Description("from")]
        NodeFrom,
        [Description("to")]
        NodeTo,
        Duration,
        [Description("categories_x")]
        CategoriesX,
        [Description("categories_y")]
        CategoriesY
    }
}
