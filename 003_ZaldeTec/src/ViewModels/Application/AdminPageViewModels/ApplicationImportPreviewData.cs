namespace ZaldeTec.ViewModels.Application.AdminPageViewModels;

/// <summary>
/// The data sets of an import preview, each with the existing data set that may stand for it, and
/// the name of the uploaded file the import request refers to.
/// </summary>
public sealed record ApplicationImportPreviewData(
    IReadOnlyList<ApplicationImportPreviewDatasetModel> DatasetsPreviewModel,
    string FileName);
