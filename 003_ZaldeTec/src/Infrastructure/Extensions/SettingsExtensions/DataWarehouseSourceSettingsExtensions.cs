/*
 * Produces a new DataWarehouseSourceSettings with SchemaName set to newSchema and Alias carried
 * over; the input is not modified and newSchema is not validated.
 */
using ZaldeTec.Core.Configuration;

namespace ZaldeTec.Infrastructure.Extensions.SettingsExtensions;

public static class DataWarehouseSourceSettingsExtensions
{
    public static DataWarehouseSourceSettings MapWithSchemaName(this DataWarehouseSourceSettings source, string newSchema)
    {
        return new()
        {
            Alias = source.Alias,
            SchemaName = newSchema,
        };
    }
}
