namespace ZaldeTec.Core.Interfaces.Common
{
    /// <summary>
    /// Flags enum: values combine with bitwise OR, for example NeedDataSourceExport |
    /// NeedSecurityRulesExport gives 3, and Default (0) means no options.
    /// </summary>
    [Flags]
    public enum ExportSettingsEnum
    {
        Default = 0,
        
        /// <summary>
        /// Выгружать исходные данные
        /// </summary>
        NeedDataSourceExport = 1 << 0,
        
        /// <summary>
        /// Выгружать правила безопасности
        /// </summary>
        NeedSecurityRulesExport = 1 << 1,

        /// <summary>
        /// Этот источник предназначен для DWH
        /// </summary>
        IsDwhSource = 1 << 2
    }
}
