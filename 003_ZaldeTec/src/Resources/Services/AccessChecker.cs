/*
 * Holds the fixed English phrases used to label filter nodes, one read-only property per phrase,
 * each returning a literal. Two of them are composite format strings that a caller fills with the
 * operation, and the rest are used as they stand.
 */
namespace ZaldeTec.Resources.Services;

/// <summary>
/// Texts of the access checkers' filter nodes (they explain why an object is or is not
/// accessible). AccessForOperation and AccessRulesForOperation take the operation as {0}.
/// </summary>
public static class AccessChecker
{
    /// <summary>
    /// Filled with string.Format or similar. For example, with the operation "Read" this gives
    /// "Access for operation Read". The text has exactly one placeholder, so any second argument is
    /// ignored.
    /// </summary>
    public static string AccessForOperation => "Access for operation {0}";

    /// <summary>
    /// Formatted the same way as the label above it, with the operation filling {0} and no other
    /// placeholders.
    /// </summary>
    public static string AccessRulesForOperation => "Access rules for operation {0}";

    public static string Admin => "User is an administrator";

    public static string AppModels => "Application models";

    public static string DirectoryOwner => "User owns the directory";

    public static string InactiveLicense => "User's licence is inactive";

    public static string MinimumBaseLicense => "User has at least a base licence";

    public static string MinimumProLicense => "User has at least a Pro licence";

    public static string NonDwhDataSource => "Data source is not the data warehouse";

    public static string NonSystemTheme => "Theme is not a system theme";

    public static string OperationNotAllowed => "Operation is not allowed";

    public static string Owner => "User is the owner";

    public static string PersonalDirectory => "Directory is personal";

    public static string PublicDashboard => "Dashboard is public";

    public static string ReadApplicationAccess => "User can read the application";

    public static string SharedDirectory => "Directory is shared";

    public static string ThemeNotDefault => "Theme is not the default theme";

    /// <summary>
    /// Labels access that is granted through a shared link rather than through the user's own
    /// rights.
    /// </summary>
    public static string TicketAccess => "Access by shared link";

    public static string UnlockedDirectory => "Directory is not locked";

    public static string UpdateApplicationAccess => "User can update the application";
}
