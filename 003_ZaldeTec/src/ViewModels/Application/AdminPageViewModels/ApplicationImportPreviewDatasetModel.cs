/*
 * Immutable record describing a dataset and its data source, with an optional matching existing
 * dataset.
 */
namespace ZaldeTec.ViewModels.Application.AdminPageViewModels;

public sealed record ApplicationImportPreviewDatasetModel(
    int Id,
    string Name,
    bool IsDirect,
    int DataSourceId,
    string DataSourceName,
    int? ExistentDatasetId,
    string ExistentDatasetName,
    bool IsDirectDifferent);
