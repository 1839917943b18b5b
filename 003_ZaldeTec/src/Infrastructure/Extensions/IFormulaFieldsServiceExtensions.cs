using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Infrastructure.Extensions;

/// <summary>
/// Extension class for methods of the <see cref="IFormulaFieldsService"/>.
/// </summary>
public static class IFormulaFieldsServiceExtensions
{
    /// <summary>
    /// <inheritdoc cref="IFormulaFieldsService.GetFormulaWithIds"/>
    /// </summary>
    /// <param name="formulaFieldsService"><see cref="IFormulaFieldsService"/> interface implementation.</param>
    /// <param name="inputFormula">The original formula string to be transformed.</param>
    /// <param name="appId">The application ID used to fetch the corresponding fields.</param>
    /// <param name="isSqlMode">A flag indicating whether the formula should be generated for SQL mode.</param>
    /// <param name="recursive">A flag indicating whether field references should be resolved recursively.
    /// If <see langword="true"/>, the method will follow nested references until no further substitutions remain.</param>
    /// <param name="traceEventsLogger">An instance implement <see cref="ITraceEventsLogger{TLog}"/> interface.</param>
    /// <typeparam name="TLog">Type implementing the <see cref="ITraceEventsLog"/> interface.</typeparam>
    /// <returns>The formula string with field and table names replaced by their identifiers.</returns>
    public static string GetFormulaWithIds<TLog>(this IFormulaFieldsService formulaFieldsService, string inputFormula,
        int appId, bool isSqlMode, bool recursive, ITraceEventsLogger<TLog> traceEventsLogger)
        where TLog : ITraceEventsLog
    {
        ArgumentNullException.ThrowIfNull(formulaFieldsService);

        // The scope wraps the synchronous call, so time spent on recursive resolution falls inside
        // it. The scope is also closed if the call throws.
        using var logScope = traceEventsLogger.DeriveTraceEventsLogScope("Replacing formula references with field ids");
        // Arguments pass through unchanged; inputFormula and appId are not validated here.
        return formulaFieldsService.GetFormulaWithIds(inputFormula, appId, isSqlMode, recursive);
    }
}
