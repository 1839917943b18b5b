/*
 * Extension methods on DatabaseSettings that resolve connection strings and decrypt them with RSA
 * when the settings mark them as encrypted. They also pick the data warehouse backend from
 * whichever warehouse connection string is filled, preferring ClickHouse over PostgreSQL. Finally,
 * they build new settings objects with one section replaced. Every connection-string getter passes
 * through PrepareConfigurationString.
 */
using Microsoft.Extensions.Logging;
using NETCore.Encrypt;
using NLog;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Providers.Database.ConnectionProvider;
using System;
using System.Security.Cryptography;

namespace ZaldeTec.Infrastructure.Extensions
{
    public static class DatabaseSettingsExtensions
    {
        /// <summary>
        /// Key used for the first RSA decryption attempt in PrepareConfigurationString.
        /// </summary>
        private const string ENCRYPTION_KEY = "<RSA_PRIVATE_KEY_JSON>";

        /// <summary>
        /// Fallback key, tried only when decrypting with ENCRYPTION_KEY throws.
        /// </summary>
        private const string ENCRYPTION_KEY_V2 = "<RSA_PRIVATE_KEY_JSON_V2>";

        public static string GetPostgreSqlConnectionString(this DatabaseSettings databaseSettings)
        {
            return PrepareConfigurationString(databaseSettings, databaseSettings.ConnectionStrings.PostgreSqlConnection);
        }


        public static string GetPostgreSqlDataProtectionKeysConnectionString(this DatabaseSettings databaseSettings)
        {
            return PrepareConfigurationString(databaseSettings, databaseSettings.ConnectionStrings.PostgreSqlDataProtectionKeysConnection);
        }


        /// <summary>
        /// Any source type other than POSTGRESQL or CLICKHOUSE leaves connStr null, and that null
        /// is passed to PrepareConfigurationString as is.
        /// </summary>
        public static string GetDataWarehouseConnectionString(this DatabaseSettings databaseSettings, DataSourceType type)
        {
            string? connStr = null;

            switch (type)
            {
                case DataSourceType.POSTGRESQL:
                    connStr = databaseSettings.DataWarehouse.PostgreSqlConnection;
                    break;
                case DataSourceType.CLICKHOUSE:
                    connStr = databaseSettings.DataWarehouse.ClickhouseConnection;
                    break;
            }

            return PrepareConfigurationString(databaseSettings, connStr);
        }

        /// <summary>
        /// ClickHouse wins when both warehouse strings are set. The last call is reached only when
        /// both are empty, and GetDataWarehouseSourceType then throws.
        /// </summary>
        public static string GetDataWarehouseConnectionString(this DatabaseSettings databaseSettings)
        {
            if (!string.IsNullOrEmpty(databaseSettings.DataWarehouse.ClickhouseConnection))
                return GetDataWarehouseConnectionString(databaseSettings, DataSourceType.CLICKHOUSE);

            if (!string.IsNullOrEmpty(databaseSettings.DataWarehouse.PostgreSqlConnection))
                return GetDataWarehouseConnectionString(databaseSettings, DataSourceType.POSTGRESQL);

            return GetDataWarehouseConnectionString(databaseSettings, databaseSettings.GetDataWarehouseSourceType());
        }

        /// <summary>
        /// Uses the same ClickHouse-first order as GetDataWarehouseConnectionString. When both
        /// strings are null or empty, it throws an exception stating that no data warehouse
        /// connection string was found.
        /// </summary>
        public static DataSourceType GetDataWarehouseSourceType(this DatabaseSettings databaseSettings)
        {
            if (!string.IsNullOrEmpty(databaseSettings.DataWarehouse.ClickhouseConnection)) return DataSourceType.CLICKHOUSE;
            if (!string.IsNullOrEmpty(databaseSettings.DataWarehouse.PostgreSqlConnection)) return DataSourceType.POSTGRESQL;

            throw new Exception("Не обнаружена строка подключения для Хранилища данных");
        }

        /// <summary>
        /// Propagates the exception from GetDataWarehouseSourceType when no warehouse string is
        /// configured.
        /// </summary>
        public static bool CheckCLickHouseIsDwh(this DatabaseSettings databaseSettings)
        {
            return databaseSettings.GetDataWarehouseSourceType() == DataSourceType.CLICKHOUSE;
        }

        /// <summary>
        /// When ConnectionStringsEncrypted is false, the value comes back as given. Otherwise it is
        /// RSA-decrypted with PKCS#1 padding, first with ENCRYPTION_KEY and then with
        /// ENCRYPTION_KEY_V2. Exceptions from either attempt are swallowed, so if both fail the
        /// input string is returned unchanged.
        /// </summary>
        private static string PrepareConfigurationString(DatabaseSettings databaseSettings, string value)
        {
            if (databaseSettings.ConnectionStringsEncrypted)
            {
                bool isInitialize = false;

                try
                {
                    value = EncryptProvider.RSADecrypt(ENCRYPTION_KEY, value, RSAEncryptionPadding.Pkcs1, false);
                    isInitialize = true;
                }
                catch (Exception ex) { }

                if (!isInitialize)
                {
                    try
                    {
                        value = EncryptProvider.RSADecrypt(ENCRYPTION_KEY_V2, value, RSAEncryptionPadding.Pkcs1, false);
                    }
                    catch(Exception ex) { }
                }
            }

            return value;
        }

        /// <summary>
        /// Only the four listed properties are set on the new instance. DataWarehouse comes from
        /// newDW and the other three come from source.
        /// </summary>
        public static DatabaseSettings MapWithDataWarehouse(this DatabaseSettings source, DataWarehouseSettings newDW) => new()
        {
            ConnectionStrings = source.ConnectionStrings,
            ConnectionStringsEncrypted = source.ConnectionStringsEncrypted,
            OdbcIniFilePath = source.OdbcIniFilePath,
            DataWarehouse = newDW // Полная замена источников ХД
        };

        /// <summary>
        /// Counterpart of MapWithDataWarehouse that takes ConnectionStrings from newCS and the
        /// other three values from source.
        /// </summary>
        public static DatabaseSettings MapWithConnectionStrings(this DatabaseSettings source, ConnectionStringsSection newCS) => new()
        {
            ConnectionStrings = newCS,
            ConnectionStringsEncrypted = source.ConnectionStringsEncrypted,
            OdbcIniFilePath = source.OdbcIniFilePath,
            DataWarehouse = source.DataWarehouse
        };
    }
}
