using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.DataSet;

/// <summary>
/// Body of the admin data set preview: the preview (its columns and first rows) under the key "data".
/// </summary>
public sealed record DataSetPreviewResponseDataModel(
    [property: JsonPropertyName("data")] DataSetPreviewResponseModel? Data);
