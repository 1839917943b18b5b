namespace ZaldeTec.Database.Models.Enums.BackgroundProcess;

public enum BackgroundProcessType
{
    /// <summary>
    /// Pdf unloading by time schedule
    /// </summary>
    ExportApplicationPdf = 1,
    /// <summary>
    /// Numbering follows on from 1, running from ExportDashboardPdf at 2 to ExportApplicationData
    /// at 6.
    /// </summary>
    ExportDashboardPdf,
    ExportGraphPdf,
    ExportGraphCsv,
    ExportGraphExcel,
    ExportApplicationData
}
