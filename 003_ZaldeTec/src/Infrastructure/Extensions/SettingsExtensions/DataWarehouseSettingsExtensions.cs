/*
 * Builds altered copies of a DataWarehouseSettings object. Each method replaces exactly one
 * setting (the PostgreSQL connection, the sources, or the auto-create flag) and copies the other
 * six listed properties from the original. The input object is only read, never changed. Calls can
 * therefore be chained, as in settings.MapWithSources(s).MapWithAutoCreateDwhStorage(true), and
 * the starting instance stays as it was.
 */
using ZaldeTec.Core.Configuration;

namespace ZaldeTec.Infrastructure.Extensions.SettingsExtensions
{
    public static class DataWarehouseSettingsExtensions
    {
        /// <summary>
        /// Returns a copy whose PostgreSqlConnection is newConn, stored as given with no null or
        /// empty check. A null source throws NullReferenceException on the first property read,
        /// since extension methods can be called on null.
        /// </summary>
        public static DataWarehouseSettings MapWithPostgreSqlConnection(this DataWarehouseSettings source, string newConn)
        {
            // Any property not named in this initializer keeps its default in the copy, so a
            // property must be listed in all three methods to survive mapping.
            DataWarehouseSettings dataWarehouseSettings = new()
            {
                ClickhouseConnection = source.ClickhouseConnection,
                PostgreSqlConnection = newConn,
                FilesSchemaName = source.FilesSchemaName,
                LegacyDistinctMode = source.LegacyDistinctMode,
                UseKerberos = source.UseKerberos,
                AutoCreateDwhStorage = source.AutoCreateDwhStorage,
                Sources = source.Sources
            };
            return dataWarehouseSettings;
        }

        /// <summary>
        /// Same copy pattern, with newSources placed in Sources; pairs with MapWithAll to rebuild
        /// nested settings from the inside out.
        /// </summary>
        public static DataWarehouseSettings MapWithSources(this DataWarehouseSettings source, DataWarehouseSource newSources)
        {
            DataWarehouseSettings dataWarehouseSettings = new()
            {
                ClickhouseConnection = source.ClickhouseConnection,
                PostgreSqlConnection = source.PostgreSqlConnection,
                FilesSchemaName = source.FilesSchemaName,
                LegacyDistinctMode = source.LegacyDistinctMode,
                UseKerberos = source.UseKerberos,
                AutoCreateDwhStorage = source.AutoCreateDwhStorage,
                Sources = newSources
            };
            return dataWarehouseSettings;
        }

        /// <summary>
        /// Same copy pattern for the AutoCreateDwhStorage flag; the different assignment order has
        /// no effect because each property is set once.
        /// </summary>
        public static DataWarehouseSettings MapWithAutoCreateDwhStorage(this DataWarehouseSettings source, bool autoCreateDwhStorage)
        {
            DataWarehouseSettings dataWarehouseSettings = new()
            {
                ClickhouseConnection = source.ClickhouseConnection,
                PostgreSqlConnection = source.PostgreSqlConnection,
                FilesSchemaName = source.FilesSchemaName,
                LegacyDistinctMode = source.LegacyDistinctMode,
                UseKerberos = source.UseKerberos,
                Sources = source.Sources,
                AutoCreateDwhStorage = autoCreateDwhStorage
            };
            return dataWarehouseSettings;
        }
    }
}
