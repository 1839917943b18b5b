using ZaldeTec.Core.Enums;
using ZaldeTec.Exceptions.BackgroundProcesses;
using ZaldeTec.Export.Exporters.ApplicationsDataToArchiveFileExporters;
using ZaldeTec.Export.Exporters.Interfaces;

namespace ZaldeTec.SelectionStrategies
{
    /// <summary>
    /// Picks the exporter of applications to an archive file for the process type: the direct one for
    /// Ordinary, the background-process one for Background.
    /// </summary>
    public class ApplicationsDataToArchiveFileExporterSelectionStrategy : ISelectionStrategy<IApplicationsDataToArchiveFileExporter, ProcessType>
    {
        private readonly IEnumerable<IApplicationsDataToArchiveFileExporter> _exporters;

        public ApplicationsDataToArchiveFileExporterSelectionStrategy(IEnumerable<IApplicationsDataToArchiveFileExporter> exporters)
        {
            this._exporters = exporters;
        }

        /// <summary>
        /// BackgroundApplicationsDataToArchiveFileExporter derives from ApplicationsDataToArchiveFileExporter,
        /// so Ordinary matches the exact type. Any other process type throws UnknownProcessTypeException.
        /// </summary>
        public IApplicationsDataToArchiveFileExporter Get(ProcessType processType)
        {
            return processType switch
            {
                ProcessType.Ordinary => _exporters.FirstOrDefault(s => s.GetType() == typeof(ApplicationsDataToArchiveFileExporter)),
                ProcessType.Background => _exporters.FirstOrDefault(s => s is BackgroundApplicationsDataToArchiveFileExporter),
                _ => throw new UnknownProcessTypeException(),
            };
        }
    }
}
