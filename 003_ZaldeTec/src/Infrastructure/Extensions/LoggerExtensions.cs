/*
 * Defines cached LoggerMessage delegates for the start, end and errors of application import. Each
 * public method invokes its delegate without an exception, using event ids 200, 201 and 204.
 */
using Microsoft.Extensions.Logging;

namespace ZaldeTec.Infrastructure.Extensions;

public static class LoggerExtensions
{
    /// <summary>
    /// The error text is passed in as a single string and fills the Errors placeholder.
    /// </summary>
    private static readonly Action<ILogger, string, Exception?> _errorAppImport =
        LoggerMessage.Define<string>(LogLevel.Error,
            new EventId(204),
            "Errors '{Errors}'");

    public static void ErrorAppImport(this ILogger logger, string errors)
        => _errorAppImport(logger, errors, null);

    private static readonly Action<ILogger, Exception?> _startAppImport =
        LoggerMessage.Define(LogLevel.Information,
            new EventId(200),
            "Start import applications");

    public static void StartAppImport(this ILogger logger)
        => _startAppImport(logger, null);

    private static readonly Action<ILogger, Exception?> _endAppImport =
        LoggerMessage.Define(LogLevel.Information,
            new EventId(201),
            "End import applications");

    public static void EndAppImport(this ILogger logger)
        => _endAppImport(logger, null);
}
