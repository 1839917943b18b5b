/*
 * Extension methods that read connection strings from DatabaseSettings, choose the data warehouse
 * backend and decrypt values when the settings mark them as encrypted. Each public getter passes
 * its raw string through PrepareConfigurationString, which tries RSA decryption with two embedded
 * keys in turn. The warehouse backend is chosen by whichever connection string is non-empty, with
 * ClickHouse checked first. The two Map methods build new settings objects that replace one
 * section and copy the rest.
 */
using System.Security.Cryptography;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using Exception = System.Exception;

namespace ZaldeTec.Database.Extensions;

public static class DatabaseSettingsExtensions
{
    /// <summary>
    /// This key is tried first during decryption, and ENCRYPTION_KEY_V2 is the fallback.
    /// </summary>
    private const string ENCRYPTION_KEY = "<RSA_PRIVATE_KEY_JSON>";

    private const string ENCRYPTION_KEY_V2 = "<RSA_PRIVATE_KEY_JSON_V2>";

    public static string GetPostgreSqlConnectionString(this DatabaseSettings databaseSettings)
    {
        var connectionString = databaseSettings.ConnectionStrings.PostgreSqlConnection;

        return PrepareConfigurationString(databaseSettings, connectionString);
    }

    public static string GetPostgreSqlDataProtectionKeysConnectionString(this DatabaseSettings databaseSettings)
    {
        var connectionString = databaseSettings.ConnectionStrings.PostgreSqlDataProtectionKeysConnection;

        return PrepareConfigurationString(databaseSettings, connectionString);
    }

    /// <summary>
    /// Maps the requested type to its warehouse connection string. Any type other than PostgreSQL
    /// or Clickhouse leaves the value null, and that null is passed on to
    /// PrepareConfigurationString.
    /// </summary>
    public static string GetDataWarehouseConnectionString(this DatabaseSettings databaseSettings,
        DataSourceType type)
    {
        string? decryptedConnectionString = null;
        switch (type)
        {
            case DataSourceType.PostgreSQL:
                decryptedConnectionString = databaseSettings.DataWarehouse.PostgreSqlConnection;
                break;
            case DataSourceType.Clickhouse:
                decryptedConnectionString = databaseSettings.DataWarehouse.ClickhouseConnection;
                break;
        }
        return PrepareConfigurationString(databaseSettings, decryptedConnectionString);
    }

    /// <summary>
    /// ClickHouse wins whenever its string is non-empty, even if PostgreSQL is also set. For
    /// example, an empty ClickhouseConnection with a set PostgreSqlConnection yields the PostgreSQL
    /// string.
    /// </summary>
    public static string GetDataWarehouseConnectionString(this DatabaseSettings databaseSettings)
    {
        if (!string.IsNullOrEmpty(databaseSettings.DataWarehouse.ClickhouseConnection))
        {
            return databaseSettings.GetDataWarehouseConnectionString(DataSourceType.Clickhouse);
        }

        if (!string.IsNullOrEmpty(databaseSettings.DataWarehouse.PostgreSqlConnection))
        {
            return databaseSettings.GetDataWarehouseConnectionString(DataSourceType.PostgreSQL);
        }

        // This line is reached only when both strings are empty, so this call throws the
        // missing-connection exception.
        var dataSourceType = databaseSettings.GetDataWarehouseSourceType();

        return databaseSettings.GetDataWarehouseConnectionString(dataSourceType);
    }

    public static DataSourceType GetDataWarehouseSourceType(this DatabaseSettings databaseSettings)
    {
        if (!string.IsNullOrEmpty(databaseSettings.DataWarehouse.ClickhouseConnection))
        {
            return DataSourceType.Clickhouse;
        }

        if (!string.IsNullOrEmpty(databaseSettings.DataWarehouse.PostgreSqlConnection))
        {
            return DataSourceType.PostgreSQL;
        }

        throw new Exception("Не обнаружена строка подключения для Хранилища данных");
    }

    public static bool CheckCLickHouseIsDwh(this DatabaseSettings databaseSettings)
    {
        return databaseSettings.GetDataWarehouseSourceType() == DataSourceType.Clickhouse;
    }

    /// <summary>
    /// When ConnectionStringsEncrypted is false, the value is returned untouched. Otherwise it is
    /// decrypted with ENCRYPTION_KEY, and ENCRYPTION_KEY_V2 is tried on the same input only if that
    /// first attempt throws. Exceptions from either attempt are caught and ignored, so if both fail
    /// the input comes back unchanged.
    /// </summary>
    private static string PrepareConfigurationString(DatabaseSettings databaseSettings, string? value)
    {
        if (databaseSettings.ConnectionStringsEncrypted)
        {
            var success = false;
            try
            {
                value = NETCore.Encrypt.EncryptProvider.RSADecrypt(ENCRYPTION_KEY, value, RSAEncryptionPadding.Pkcs1,
                    false);
                success = true;
            }
            catch (Exception)
            {
            }

            if (!success)
            {
                try
                {
                    value = NETCore.Encrypt.EncryptProvider.RSADecrypt(ENCRYPTION_KEY_V2, value,
                        RSAEncryptionPadding.Pkcs1,
                        false);
                }
                catch (Exception)
                {
                }
            }
        }

        return value;
    }

    /// <summary>
    /// Builds a new settings object that keeps the connection strings, the encryption flag and the
    /// ODBC path from source but uses newDW as its DataWarehouse. The source object is not
    /// modified.
    /// </summary>
    public static DatabaseSettings MapWithDataWarehouse(this DatabaseSettings source, DataWarehouseSettings newDW)
    {
        return new DatabaseSettings
        {
            ConnectionStrings = source.ConnectionStrings,
            ConnectionStringsEncrypted = source.ConnectionStringsEncrypted,
            OdbcIniFilePath = source.OdbcIniFilePath,
            DataWarehouse = newDW
        };
    }

    /// <summary>
    /// Counterpart of MapWithDataWarehouse: it swaps in newCS for ConnectionStrings and takes the
    /// other three settings from source.
    /// </summary>
    public static DatabaseSettings MapWithConnectionStrings(this DatabaseSettings source,
        ConnectionStringsSection newCS)
    {
        return new DatabaseSettings
        {
            ConnectionStrings = newCS,
            ConnectionStringsEncrypted = source.ConnectionStringsEncrypted,
            OdbcIniFilePath = source.OdbcIniFilePath,
            DataWarehouse = source.DataWarehouse,
        };
    }
}
