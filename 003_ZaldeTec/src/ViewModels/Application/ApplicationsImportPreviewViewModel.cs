using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Application;

/// <summary>
/// Представление для предосмотра выгрузки приложения.
/// </summary>
public sealed class ApplicationsImportPreviewViewModel {
    /// <summary>
    /// Экспортируемые приложения.
    /// </summary>
    [JsonPropertyName("applications")]
    public List<AppInfo> AppInfos { get; set; }

    /// <summary>
    /// Необходимость экспорта данных источников данных (с данными).
    /// </summary>
    [JsonPropertyName("export_data")]
    public bool NeedDataSourceExport { get; set; }

    /// <summary>
    /// Название выгружаемого файла.
    ///
    /// Заполняется при выборе в окне предосмотра выгрузки - "Выгрузить с данными источников данных".
    /// </summary>
    [JsonPropertyName("file_name")]
    public string FileName { get; set; }

    /// <summary>
    /// Нужно выгружать правила безопасности файла.
    /// </summary>
    [JsonPropertyName("exportSecurityRules")]
    public bool ExportSecurityRules { get; set; }
}

/// <summary>
/// Unlike the model that holds it, this type has no JSON name attributes, so its property names
/// come from the serializer options.
/// </summary>
public sealed class AppInfo {
    public Guid Id { get; set; }

    public string Name { get; set; }
}
