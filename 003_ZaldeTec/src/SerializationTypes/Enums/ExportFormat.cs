namespace ZaldeTec.SerializationTypes.Enums;

/// <summary>
///     Формат файла, в котором получены данные дашборда
/// </summary>
public enum ExportFormat
{
    /// <summary>
    /// Starts at 1, so a zero value matches no export format.
    /// </summary>
    Xlsx = 1,
    Csv = 2,
    RawXlsx = 3
}
