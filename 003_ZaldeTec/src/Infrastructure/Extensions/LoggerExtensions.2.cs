/*
 * Logging helpers for the application import, written at Error level with event id 204 and at
 * Information level with event ids 200 and 201.
 */
using Microsoft.Extensions.Logging;

namespace ZaldeTec.Infrastructure.Extensions
{
    public static class LoggerExtensions
    {
        public static void ErrorAppImport(
            this ILogger logger, string errors)
        {
            // Each call builds a new LoggerMessage delegate and passes null as the exception, so
            // only the error text is logged.
            LoggerMessage.Define<string>(LogLevel.Error, 204, "Errors '{Errors}'")(logger, errors, null);
        }

        public static void StartAppImport(
            this ILogger logger)
        {
            LoggerMessage.Define(LogLevel.Information, 200, "Start import applications")(logger, null);
        }

        public static void EndAppImport(
            this ILogger logger)
        {
            LoggerMessage.Define(LogLevel.Information, 201, "End import applications")(logger, null);
        }
    }
}
