using ClickHouse.Client.Copy;

namespace ZaldeTec.Helpers;

/// <summary>
/// Provides methods for handling ClickHouse bulk insert exceptions.
/// </summary>
public static class ExternalExceptionsHelper
{
    /// <summary>
    /// Logs an error message for a ClickHouse bulk copy serialization exception.
    /// </summary>
    /// <param name="logger">The <see cref="ILogger"/> to log the error message to.</param>
    /// <param name="clickHouseException">The <see cref="ClickHouseBulkCopySerializationException"/> to log the error message for.</param>
    /// <exception cref="ArgumentNullException">The <paramref name="logger"/> is null.</exception>
    /// <exception cref="ArgumentNullException">The <paramref name="clickHouseException"/> is null.</exception>
    public static void LogError(ILogger logger, ClickHouseBulkCopySerializationException clickHouseException)
    {
        if (logger == null)
        {
            throw new ArgumentNullException(nameof(logger));
        }
        if (clickHouseException == null)
        {
            throw new ArgumentNullException(nameof(clickHouseException));
        }

        // Assumes Row is an object array. Entries are numbered from 1 and padded to width 2, e.g.
        // "[ 1]System.Int32 : 5"; null values appear as "unknow-type : null".
        var errorRowContent = string.Join(", ", ((object[])clickHouseException.Row).Select((object rc, int i) => $"[{(i + 1), 2}]{rc?.GetType().ToString() ?? "unknow-type"} : {rc ?? "null"}"));
        var description = $"Serializing error occurred at index [{ clickHouseException.Index }] in row: <{errorRowContent}>";

        // log source exception
        logger.LogError(clickHouseException, description);
    }
}
