/*
 * Produces a new DataWarehouseSource that keeps the original Views and puts the given settings in
 * All, leaving the input unchanged.
 */
using ZaldeTec.Core.Configuration;

namespace ZaldeTec.Infrastructure.Extensions.SettingsExtensions;

public static class DataWarehouseSourceExtensions
{
    public static DataWarehouseSource MapWithAll(this DataWarehouseSource source, DataWarehouseSourceSettings newAll)
    {
        return new()
        {
            Views = source.Views,
            All = newAll
        };
    }
}
