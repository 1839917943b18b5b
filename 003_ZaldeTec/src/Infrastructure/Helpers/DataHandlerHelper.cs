using System.Text.RegularExpressions;

namespace ZaldeTec.Infrastructure.Helpers;

public static partial class DataHandlerHelper
{
    /// <summary>
    /// Searches fo text with possibly invalid password "Password=123"
    /// https://www.connectionstrings.com/dbforge-mysql-net-tech-for-mysql-connection-templates/
    /// </summary>
    [GeneratedRegex("Password=(\".+?\";|.+?;)", RegexOptions.IgnoreCase)]
    private static partial Regex PasswordSearchRegex();
    
    /// <summary>
    /// Searches fo text with possibly invalid password for mysql provider where value has Pwd= as key e.g. "FileDsn=;Pwd=pwd"
    /// https://www.connectionstrings.com/dbforge-mysql-net-tech-for-mysql-connection-templates/
    /// </summary>
    [GeneratedRegex("Pwd=(\".+?\";|.+?;)", RegexOptions.IgnoreCase)]
    private static partial Regex PwdSearchRegex();
}
