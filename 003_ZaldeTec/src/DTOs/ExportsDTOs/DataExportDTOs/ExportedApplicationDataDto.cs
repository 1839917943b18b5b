using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.DTOs.ExportsDTOs.DataExportDTOs;

/// <summary>
/// The export of one application as the archive exporter saves it: the export model (whose first
/// application view is the exported application) and the files to pack beside it.
/// </summary>
public sealed class ExportedApplicationDataDto
{
    public ApplicationsExportViewModel ExportModel { get; init; }

    public IEnumerable<string> FilePaths { get; init; } = [];
}
