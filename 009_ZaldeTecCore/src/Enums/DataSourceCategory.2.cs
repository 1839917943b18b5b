/*
 * Source groupings; Unspecified is zero, and only DB and File carry Description labels.
 */
using System.ComponentModel;

namespace ZaldeTec.Core.Enums
{
    public enum DataSourceCategory
    {
        Unspecified = 0,

        [Description("Databases")]
        DB = 1,

        [Description("Files")]
        File = 2,

        DWH = 3,
        API = 4,

        Folder = 5
    }
}
