using System.Text.Json.Serialization;

namespace ZaldeTec.Models.Enums;

/// <summary>
/// Формат экспорта
/// </summary>
public enum ExportFormat
{
    /// <summary>
    /// Xlsx(отполированный excel файл)
    /// </summary>
    Xlsx = 1,
    
    /// <summary>
    /// Csv файл
    /// </summary>
    Csv = 2,

    /// <summary>
    /// Сырой excel файл в неформатированном виде
    /// </summary>
    RawXlsx = 3,
}
