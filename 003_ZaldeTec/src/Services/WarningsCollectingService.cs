/*
 * Builds localized warnings for measure formulas whose set-analysis filters point at fields in
 * datasets that are not linked to the filtered field's dataset. The public method picks the
 * non-SQL formula values from measures configs and resolves each one's text and title. It then
 * hands the text to a private helper. The helper gets each filter entity and the entities bound to
 * it from the formulas service, maps them to dataset fields, and asks the connectivity service
 * which datasets cannot be reached. Each unreachable pair becomes one warning string. Nested trace
 * scopes log counts per formula and per entity.
 */
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;
using ZaldeTec.Formulas.GardeBex.Models;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Services.Interfaces;
using Microsoft.Extensions.Localization;

namespace ZaldeTec.Services;

public sealed class WarningsCollectingService : IWarningsCollectingService
{
    private readonly IModelRelationshipsConnectivityService _modelRelationshipsConnectivityService;
    private readonly IFormulasService _formulasService;
    private readonly IStringLocalizer<WarningsCollectingService> _localLocalizer;
    private readonly ITraceEventsLogger<TraceEventsLog> _traceEventsLogger;

    public WarningsCollectingService(IModelRelationshipsConnectivityService modelRelationshipsConnectivityService, 
                                     IFormulasService formulasService, 
                                     IStringLocalizer<WarningsCollectingService> localLocalizer, 
                                     ITraceEventsLogger<TraceEventsLog> traceEventsLogger)
    {
        _modelRelationshipsConnectivityService = modelRelationshipsConnectivityService;
        _formulasService = formulasService;
        _localLocalizer = localLocalizer;
        _traceEventsLogger = traceEventsLogger;
    }

    /// <summary>
    /// Returns an empty list when there are no formula values or no unbound entities. Warnings come
    /// in formula order, then in the helper's pair order.
    /// </summary>
    public async Task<IEnumerable<string>> CollectFormulaFiltersWarningsAsync(IDictionary<string, DataConfig> dataConfigs,
                                                                               int applicationId)
    {
        using var mScope = _traceEventsLogger.DeriveTraceEventsLogScope("Formula filters warning collecting");

        if (dataConfigs is null) throw new ArgumentNullException(nameof(dataConfigs));

        // Only formula values inside the measures configs (where formulas sit) are checked; other
        // config types and value types are ignored.
        var formulaConfigs = dataConfigs.Values
                                        .Where(x => x.Type == GraphDataConfigSchemaType.measures)
                                        .SelectMany(x => x.Data
                                                          .Where(y => y.Type == ConfigValueType.formula))
                                        .ToList();

        mScope.Log($"Formula configs count: {formulaConfigs.Count}");

        var warnings = new List<string>();

        for (var i = 0; i < formulaConfigs.Count; i++)
        {
            var c = formulaConfigs[i];

            // SQL-mode formulas are skipped, so only formula-language filters are analysed.
            if (c.Properties.IsSqlMode is true) continue;

            using var formulaScope = _traceEventsLogger.DeriveTraceEventsLogScope("Checking formula filters warnings",
                                                                                  $"Formula: {i + 1}/{formulaConfigs.Count}");

            var formulaInfo = _formulasService.GetFormulaStringWithTitleOrDefaultAsync(c);

            // A missing formula aborts the whole collection with an exception instead of skipping
            // that config.
            if (formulaInfo is null) throw new FormulaNotFoundException("Cannot find formula at data config with type 'formula'");

            var entities = await GetUnboundSetAnalyticFilterEntitiesAsync(formulaInfo.Value.formula,
                                                                          applicationId);

            formulaScope.Log($"Unbound entities count: {entities.Count}");

            if (!entities.Any()) continue;

            foreach (var (entity, boundField) in entities)
            {
                // The localized template gets the formula title as {0}, the bound entity as {1}
                // and the filtered entity as {2}. Its placeholders must follow that order.
                warnings.Add(string.Format(_localLocalizer["FoundUnboundFormulaSetAnalyticEntities"].Value, formulaInfo.Value.title,
                                           boundField, entity));
            }
        }

        mScope.Log($"Warnings count: {warnings.Count}");

        return warnings;
    }

    /// <summary>
    /// Each returned pair has the filter entity as its key and, as its value, one bound entity
    /// whose dataset the connectivity service reports as not connected. The same filter entity can
    /// appear in several pairs.
    /// </summary>
    private async Task<List<KeyValuePair<FormulaEntity, FormulaEntity>>> GetUnboundSetAnalyticFilterEntitiesAsync(string formula,
                                                                                                                  int applicationId)
    {
        // Empty formula text is rejected before any parsing.
        ArgumentException.ThrowIfNullOrEmpty(formula);

        var filtersEntities = _formulasService.CollectSetAnalyticFiltersEntities(formula,
                                                                                 _traceEventsLogger);

        List<KeyValuePair<FormulaEntity, FormulaEntity>> unboundFieldsInfo = new();

        foreach (var (entity, boundEntities) in filtersEntities)
        {
            using var formulaScope = _traceEventsLogger.DeriveTraceEventsLogScope("Checking formula entity bindings", $"Bound entities count: {boundEntities.Count}");

            List<(FormulaEntity formulaEntity, DataSetFieldDTO dataSetInfo)> boundEntityFields;
            int datasetFrom;

            using (_traceEventsLogger.DeriveTraceEventsLogScope("Resolving formula entities to fields"))
            {
                // The filter entity's dataset is the starting point of the connectivity check.
                datasetFrom = _formulasService.GetField(entity.Field, entity.Source, applicationId).DataSetId;

                // Bound entities in that same dataset need no relationship, so they are dropped.
                // Example: the entity is in dataset 1 and its bound entities are in datasets 1, 2
                // and 3. Only the ones in 2 and 3 are kept.
                boundEntityFields = boundEntities
                                    .Select(formulaEntity => (formulaEntity, _formulasService.GetField(formulaEntity.Field,
                                                                                                      formulaEntity.Source,
                                                                                                      applicationId)))
                                    .Where(w => w.Item2.DataSetId != datasetFrom)
                                    .ToList();
            }

            // The starting dataset goes first, then the target datasets. Targets can repeat when
            // several bound entities share a dataset.
            var dsIds = new List<int> { datasetFrom };

            dsIds.AddRange(boundEntityFields
                           .Select(s => s.dataSetInfo.DataSetId));

            // Only datasets whose connectivity flag is false are handled. In the example, if
            // dataset 3 reports false, only the bound entities in dataset 3 are reported.
            foreach (var (dataSetId, _) in (await _modelRelationshipsConnectivityService
                                                  .GetDataSetConnectivityForUserAsync(dsIds,
                                                                                      datasetFrom,
                                                                                      _traceEventsLogger))
                                           .Where(w => !w.Value))
            {
                // Every kept bound entity in the unreachable dataset produces a pair. Two bound
                // fields in dataset 3 give two warnings.
                var boundFields = boundEntityFields
                                  .Where(f => f.Item2.DataSetId == dataSetId)
                                  .ToList();

                if (boundFields is not null && boundFields.Count > 0)
                {
                    unboundFieldsInfo.AddRange(boundFields
                                               .Select(s => new KeyValuePair<FormulaEntity, FormulaEntity>(entity, s.Item1)));
                }
            }
        }

        return unboundFieldsInfo;
    }
}
