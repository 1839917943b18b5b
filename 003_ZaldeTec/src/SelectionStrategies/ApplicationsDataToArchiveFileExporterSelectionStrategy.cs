using ZaldeTec.Core.Enums;
using ZaldeTec.Exceptions.BackgroundProcesses;
using ZaldeTec.Export.Exporters.ApplicationsDataToArchiveFileExporters;
using ZaldeTec.Export.Exporters.Interfaces;

namespace ZaldeTec.SelectionStrategies
{
    /// <summary>
    /// Picks the exporter that writes applications to an archive file: in the request, or as a
    /// background process.
    /// </summary>
    public class ApplicationsDataToArchiveFileExporterSelectionStrategy : ISelectionStrategy<IApplicationsDataToArchiveFileExporter, ProcessType>
    {
        private readonly IEnumerable<IApplicationsDataToArchiveFileExporter> _exporters;

        public ApplicationsDataToArchiveFileExporterSelectionStrategy(IEnumerable<IApplicationsDataToArchiveFileExporter> exporters)
        {
            this._exporters = exporters;
        }

        /// <exception cref="UnknownProcessTypeException"></exception>
        public IApplicationsDataToArchiveFileExporter Get(ProcessType processType)
        {
            // The background exporter derives from the normal one, so Normal matches the exact
            // type; null when no such exporter is registered.
            return processType switch
            {
                ProcessType.Ordinary => _exporters.FirstOrDefault(s => s.GetType() == typeof(ApplicationsDataToArchiveFileExporter)),
                ProcessType.Background => _exporters.FirstOrDefault(s => s is BackgroundApplicationsDataToArchiveFileExporter),
                _ => throw new UnknownProcessTypeException(),
            };
        }
    }
}
