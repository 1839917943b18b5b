using ZaldeTec.Core.Enums;

namespace ZaldeTec.Infrastructure.Helpers.DirectModeValidation;

/// <summary>
/// Central list of source types that cannot work in direct mode; any type left out of the array is
/// allowed.
/// </summary>
public static class DirectModeValidationConstants {
    /// <summary>
    /// Типы источников данных, которые не поддерживают direct-режим работы
    /// </summary>
    private static readonly DataSourceType[] NonDirectDataSourceTypes = [
        DataSourceType.File,
        DataSourceType.Rest,
        DataSourceType.OData,
        DataSourceType.GoogleSpreadsheet,
        DataSourceType.Internal
    ];

    /// <summary>
    /// Проверяет, запрещен ли direct-режим для указанного типа источника данных
    /// </summary>
    /// <param name="dataSourceType">Тип источника данных</param>
    /// <returns>true, если direct-режим запрещен для данного типа</returns>
    public static bool IsDirectModeForbidden(DataSourceType dataSourceType) {
        // Linear search over a five-item array, done on every call.
        return NonDirectDataSourceTypes.Contains(dataSourceType);
    }
}
