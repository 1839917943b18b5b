namespace ZaldeTec.Models.Enums.BackgroundProcess;

/// <summary>
/// Типы фоновых процессов
/// </summary>
public enum BackgroundProcessType
{
    /// <summary>
    /// Экспорт приложения в PDF
    /// </summary>
    ExportApplicationPdf = 1,

    /// <summary>
    /// Экспорт панели управления в PDF
    /// </summary>
    ExportDashboardPdf = 2,

    /// <summary>
    /// Экспорт графика в PDF
    /// </summary>
    ExportGraphPdf = 3,

    /// <summary>
    /// Экспорт графика в CSV
    /// </summary>
    ExportGraphCsv = 4,

    /// <summary>
    /// Экспорт графика в Excel
    /// </summary>
    ExportGraphExcel = 5,

    /// <summary>
    /// Экспорт данных рабочего простанства
    /// </summary>
    ExportApplicationData = 6
}
