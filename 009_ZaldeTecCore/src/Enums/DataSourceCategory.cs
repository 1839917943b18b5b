using System.ComponentModel;

namespace ZaldeTec.Core.Enums;

/// <summary>
/// Only DB and File carry a Description; DWH is 3, API 4 and Folder 5.
/// </summary>
public enum DataSourceCategory
{
    Unspecified = 0,
    
    [Description("Databases")]
    DB = 1,

    [Description("Files")]
    File,

    DWH,
    
    API,

    Folder,

    /// <summary>
    /// Connections whose data is computed rather than read; editing one always reloads its data.
    /// </summary>
    Expression
}
