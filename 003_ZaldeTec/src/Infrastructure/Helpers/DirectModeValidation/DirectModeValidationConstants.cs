/*
 * Lists the file-based source types CSV, Excel and JSON, for which direct mode is refused, and
 * tests a type against that list.
 */
using ZaldeTec.Core.Enums;

namespace ZaldeTec.Infrastructure.Helpers.DirectModeValidation;

public static class DirectModeValidationConstants
{
    private static readonly DataSourceType[] NonDirectDataSourceTypes =
        [DataSourceType.CSV,
         DataSourceType.Excel,
         DataSourceType.JSON];

    public static bool IsDirectModeForbidden(DataSourceType dataSourceType) =>
        NonDirectDataSourceTypes.Contains(dataSourceType);
}
