using System.Globalization;

namespace ZaldeTec.Core.Configuration;

/// <summary>
/// Fixed values shared by the parts. Inside ZaldeTec.Core.* the simple name Constants means the
/// namespace ZaldeTec.Core.Constants, so Core code writes Configuration.Constants.
/// </summary>
public static class Constants
{
    /// <summary>
    /// Cultures for requests and for reading dates and numbers, in the order they are tried: the
    /// first culture that parses an input wins, so "ru" (day-month) comes before "en" (month-day).
    /// </summary>
    public static readonly CultureInfo[] SUPPORTED_CULTURES =
    [
        new CultureInfo("ru"),
        new CultureInfo("en")
    ];

    /// <summary>
    /// Characters a data-set field name may not contain: they break quoting in SQL and in formulas.
    /// </summary>
    public static readonly char[] ProhibitedDatasetFieldNamesSymbols = ['"', '\'', '`', '[', ']', '{', '}', ';', '\\'];

    /// <summary>
    /// Replaces each prohibited character in a field name.
    /// </summary>
    public const char PlaceHolderForProhibitedDatasetFieldNames = '_';

    /// <summary>
    /// Characters a data-set name may not contain.
    /// </summary>
    public static readonly char[] WRONG_SYMBOLS_FOR_DATASET_NAME = ['"', '\'', '`', ';', '\\', '/'];

    /// <summary>
    /// Characters Windows does not allow in a file name; replaced before files are archived.
    /// </summary>
    public static readonly char[] SPECIAL_SYMBOLS_PROHIBITED_IN_FILE_NAME_WINDOWS = ['<', '>', ':', '"', '/', '\\', '|', '?', '*'];

    /// <summary>
    /// Paths whose requests keep their own authorization: the "evvivio-auth" header is not turned
    /// into a bearer token there.
    /// </summary>
    public static readonly string[] APIS_WITHOUT_RESTORE_TOKEN = ["/api/v0/refresh-token"];

    /// <summary>
    /// Folder for the JSON files written when an application import fails.
    /// </summary>
    public static readonly string AppImportErrorFullPath = Path.Combine(AppContext.BaseDirectory, "Logs", "AppImportErrors");

    /// <summary>
    /// The ClickHouse table engine of the warehouse's working tables.
    /// </summary>
    public const string MERGE_TREE = "MergeTree";
}
