/*
 * Turns the row that a ClickHouse bulk copy failed to serialize into one readable string and logs
 * it with the exception.
 */
using ClickHouse.Client.Copy;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;

namespace ZaldeTec.Infrastructure.Helpers
{
    public static class ExternalExceptionsHelper
    {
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

            // Each value becomes a 1-based index padded to width 2, its runtime type and its
            // value, such as "[ 1]System.Int32 : 5". A null value gives "unknown-type : null".
            var errorStringRow = string.Join(", ", clickHouseException.Row.Select((rc, i) => $"[{i + 1, 2}]{rc?.GetType().ToString() ?? "unknown-type"} : {rc ?? "null"}"));
            logger.LogError(clickHouseException, "Serializing error occurred in row: <{ErrorStringRowPresentation}>", errorStringRow);
        }
    }
}
