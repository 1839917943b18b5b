using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Formulas.GardeBex.Models;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Infrastructure.Extensions;

/// <summary>
/// Extension class for methods of the <see cref="IFormulasService"/> interface.
/// </summary>
public static class IFormulasServiceExtensions
{
    /// <summary>
    /// Collect a set of filters from the formula using the service, specifying
    /// the analysis set. The set contains an entity that left involved in the relationship and left analysis.
    /// </summary>
    /// <param name="formulasService"><see cref="IFormulasService"/> interface implementation.</param>
    /// <param name="inputFormula">Some formula string.</param>
    /// <param name="traceEventsLogger">An instance implement <see cref="ITraceEventsLogger{TLog}"/> interface.</param>
    /// <typeparam name="TLog">Type implementing the <see cref="ITraceEventsLog"/> interface.</typeparam>
    /// <returns>A dictionary with entity pairs.</returns>
    public static Dictionary<FormulaEntity, List<FormulaEntity>> CollectSetAnalyticFiltersEntities<TLog>(
        this IFormulasService formulasService, string inputFormula, ITraceEventsLogger<TLog> traceEventsLogger)
        where TLog : ITraceEventsLog
    {
        ArgumentNullException.ThrowIfNull(formulasService);

        // The scope only measures and labels the call; the service's dictionary is returned as is,
        // without copying or filtering.
        using var logScope = traceEventsLogger.DeriveTraceEventsLogScope("Collecting set-analysis filter bindings");
        return formulasService.CollectSetAnalyticFiltersEntities(inputFormula);
    }
}
