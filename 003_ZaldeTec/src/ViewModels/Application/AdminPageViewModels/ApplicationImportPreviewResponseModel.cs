namespace ZaldeTec.ViewModels.Application.AdminPageViewModels;

/// <summary>
/// What an uploaded application export file would import: the application's name, whether it
/// carries a description and an icon (not their content), and the preview of its data sets.
/// </summary>
public sealed record ApplicationImportPreviewResponseModel(
    string ApplicationName,
    bool HasDescription,
    bool HasIcon,
    ApplicationImportPreviewData ImportPreviewData);
