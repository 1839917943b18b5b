/*
 * Lists the installed ODBC driver names for the current operating system. On Windows they come
 * from the value names of the ODBC Drivers registry key, and on Linux from the section headers in
 * odbcinst.ini. The result is an empty array on other systems, or when the Windows key is absent.
 */
using Microsoft.Win32;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Exceptions.Concrete;

namespace ZaldeTec.Infrastructure.Helpers;

public static class OdbcHelper
{
    public static string[] GetInstalledOdbcDriverNames(DatabaseSettings databaseSettings)
    {
        if (OperatingSystem.IsWindows())
        {
            return GetWindowsOdbcDriverNames();
        }

        if (OperatingSystem.IsLinux())
        {
            return GetLinuxOdbcDriverNames(databaseSettings);
        }

        return [];
    }

    private static string[] GetWindowsOdbcDriverNames()
    {
        using RegistryKey registryKey = Registry.LocalMachine;
        using var driversKey = registryKey.OpenSubKey(@"SOFTWARE\ODBC\ODBCINST.INI\ODBC Drivers");
        
        return driversKey == null ? (string[])[] : driversKey.GetValueNames();
    }

    private static string[] GetLinuxOdbcDriverNames(DatabaseSettings databaseSettings)
    {
        string odbcFilePath = databaseSettings.OdbcIniFilePath;
        string ldbcFilePath;

        // OdbcIniFilePath may point at odbcinst.ini itself or at its folder. If the folder has no
        // such file, /etc/odbcinst.ini is tried, and a missing final file throws
        // OdbLinuxFileIniException.
        if (odbcFilePath.Trim().EndsWith("odbcinst.ini"))
        {
            ldbcFilePath = odbcFilePath;
        }
        else
        {
            // Полный путь к файлу не указан, пытаемся получить его
            string possiblePath = Path.Combine(odbcFilePath, "odbcinst.ini");
            ldbcFilePath = File.Exists(possiblePath) ? possiblePath : "/etc/odbcinst.ini";
        }

        if (!File.Exists(ldbcFilePath))
        {
            throw new OdbLinuxFileIniException();
        }

        List<string> driverNames = [];

        using (StreamReader reader = new StreamReader(ldbcFilePath))
        {
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                line = line.Trim();

                // Строка, определяющая имя драйвера в odbcinst.ini, выглядит как [Имя драйвера]
                if (line.StartsWith("[") && line.Contains("]"))
                {
                    // Takes the text between [ and the first ], so "[My Driver]" gives "My
                    // Driver".
                    int index = line.IndexOf(']');
                    driverNames.Add(line[1..index].Trim());
                }
            }
        }

        return [.. driverNames];
    }
}
