using ZaldeTec.Core.Enums;
using ZaldeTec.Exceptions.BackgroundProcesses;
using ZaldeTec.Export.Exporters.Interfaces;
using ZaldeTec.Export.Exporters.PdfToArchiveFileExporters;

namespace ZaldeTec.SelectionStrategies
{
    /// <summary>
    /// PdfToArchiveFile exporter seçim strategysi
    /// </summary>
    public class PdfToArchiveFileExporterSelectionStrategy : ISelectionStrategy<IPdfToArchiveFileExporter,ProcessType>
    {
        private readonly IEnumerable<IPdfToArchiveFileExporter> _exporters;

        public PdfToArchiveFileExporterSelectionStrategy(IEnumerable<IPdfToArchiveFileExporter> exporters)
        {
            // The injected set is enumerated again on every Get call.
            this._exporters = exporters;
        }

        /// <summary>
        /// Pdf to archive olarak export et işlemleri için kullanılan exporteri seçerek return eder
        /// </summary>
        /// <param name="processType">Background Servicemizde yaptığımız işlemin tipi birden fazla </param>
        /// <exception cref="UnknownProcessTypeException"></exception>
        public IPdfToArchiveFileExporter Get(ProcessType processType)
        {
            // Only Normal and Background are mapped; any other value, including an integer cast to
            // ProcessType, throws. Each arm returns the first exporter whose runtime type matches,
            // or null when none is registered.
            return processType switch
            {
                ProcessType.Ordinary => _exporters.FirstOrDefault(s => s is PdfToArchiveFileExporter),
                ProcessType.Background => _exporters.FirstOrDefault(s => s is BackgroundPdfToArchiveFileExporter),
                _=> throw new UnknownProcessTypeException(),
            };
        }
    }
}
