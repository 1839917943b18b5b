namespace ZaldeTec.Core.Interfaces.Common;

/// <summary>
/// Represents different settings for exporting data.
/// </summary>
[Flags]
public enum ExportSettingsEnum
{
    /// <summary>
    /// Represents the default settings for exporting data.
    /// </summary>
    Default = 0,

    /// <summary>
    /// Represents the setting for enabling information about the data source when exporting data for the service. This setting is used by export R from dataset or datasource.
    /// </summary>
    NeedDataSourceExport = 1,

    /// <summary>
    /// Represents the setting for enabling information about the security rules when exporting data. This setting is used by application or license rule.
    /// </summary>
    NeedSecurityRulesExport = 2,

    /// <summary>
    /// Represents the setting for determining whether the data source for the dataset is of type DWH. It is needed for Context. 
    /// </summary>
    IsDwhSource = 4,//EvvivioConnectionType.DWH

    /// <summary>
    /// Export an application with its data source id (ApplicationExportExtensions.Export).
    /// </summary>
    IncludeApplicationData = 8,

    /// <summary>
    /// With IncludeApplicationData, the exported data source id is reset to -1.
    /// </summary>
    ResetIds = 16,
}
