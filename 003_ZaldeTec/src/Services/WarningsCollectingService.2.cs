/*
 * Builds localized warnings for formula measures whose set-analytic filters use fields the
 * filtered target field cannot reach. CollectFormulaFiltersWarnings picks formula items from
 * measure data configs, skips SQL-mode items, and gets each formula's text and title from the
 * formulas service. GetUnboundSetAnalyticFilterEntitiesAsync then returns the target/filter pairs
 * whose fields lie in different datasets and fail the data config connectivity check. Each pair
 * becomes one warning formatted with the formula title, the filter and the target, all collected
 * inside one trace log scope.
 */
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Formulas;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;
using ZaldeTec.Formulas.GardeBex.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Resources;
using ZaldeTec.SerializationTypes.DashboardItem;


namespace ZaldeTec.Services;


public sealed class WarningsCollectingService : IWarningsCollectingService
{
    private readonly IDataConfigService _dataConfigService;
    private readonly IFormulasService _formulasService;
    private readonly IStringLocalizer<WarningsCollectingService> _localLocalizer;
    private readonly ITraceEventsLogger<TraceEventsLog> _traceEventsLogger;


    public WarningsCollectingService(IDataConfigService dataConfigService,
        IFormulasService formulasService,
        IStringLocalizer<WarningsCollectingService> localLocalizer,
        ITraceEventsLogger<TraceEventsLog> traceEventsLogger)
    {
        _dataConfigService = dataConfigService;
        _formulasService = formulasService;
        _localLocalizer = localLocalizer;
        _traceEventsLogger = traceEventsLogger;
    }


    public IEnumerable<string> CollectFormulaFiltersWarnings(IDictionary<string, DataConfig> dataConfigs, int applicationId)
    {
        // The scope is disposed whether the method returns or throws, so every call, including
        // failing ones, is bracketed in the trace log.
        using (_traceEventsLogger.DeriveTraceEventsLogScope("Formula filters warning collecting"))
        {
            if (dataConfigs == null)
            {
                throw new ArgumentNullException(nameof(dataConfigs));
            }

            List<string> warnings = [];
            // Only configs of measures type count, and within them only items of Formula type;
            // other config types produce no warnings.
            IEnumerable<DataConfigItem> dataConfigItems =
                from dataConfig in dataConfigs.Values
                where dataConfig.Type == GraphDataConfigSchemaType.measures
                from dataConfigItem in dataConfig.Data.Where(x => x.Type == Core.Enums.ConfigValueType.Formula)
                select dataConfigItem;

            foreach (DataConfigItem dataConfigItem in dataConfigItems)
            {
                // A null IsSqlMode means the item is not from a workbook component and is checked;
                // only an explicit true skips it.
                if(dataConfigItem.Properties.IsSqlMode.HasValue) // IsSqlMode for WorkBook components only
                {
                    if (dataConfigItem.Properties.IsSqlMode.Value)
                    {
                        continue;
                    }
                }

                (string, string)? formulaDefinitionWarningMessage = _formulasService.GetFormulaStringWithTitleOrDefaultAsync(dataConfigItem);
                // A missing formula aborts the whole collection with an exception, so warnings
                // already gathered for earlier items are not returned.
                if (formulaDefinitionWarningMessage == null)
                {
                    throw new FormulaNotFoundException("Cannot find formula at data config with type 'formula'");
                }
                // Item1 is the formula text passed for parsing, and Item2 is the title shown in
                // the message; an empty formula text throws inside the helper.
                List<KeyValuePair<FormulaEntity, FormulaEntity>> unboundSetAnalyticFilterEntitiesAsync = GetUnboundSetAnalyticFilterEntitiesAsync(formulaDefinitionWarningMessage.Value.Item1, applicationId);
                if (unboundSetAnalyticFilterEntitiesAsync.Any())
                {
                    foreach (KeyValuePair<FormulaEntity, FormulaEntity> unboundSetAnalyticFilterPair in unboundSetAnalyticFilterEntitiesAsync)
                    {
                        FormulaEntity sAFilter = unboundSetAnalyticFilterPair.Value;
                        FormulaEntity target = unboundSetAnalyticFilterPair.Key;
                        // The localized template receives the title, then the filter entity, then
                        // the target entity, as placeholders 0, 1 and 2.
                        warnings.Add(string.Format(_localLocalizer["FoundUnboundFormulaSetAnalyticEntities"], formulaDefinitionWarningMessage.Value.Item2, sAFilter, target));
                    }
                }
            }
            return warnings;
        }
    }

    private List<KeyValuePair<FormulaEntity, FormulaEntity>> GetUnboundSetAnalyticFilterEntitiesAsync(string formula, int applicationId)
    {
        ArgumentException.ThrowIfNullOrEmpty(formula);
        
        // Maps each target entity to the filter entities applied to it within the formula.
        Dictionary<FormulaEntity, List<FormulaEntity>> formulaFields = _formulasService.CollectSetAnalyticFiltersEntities(formula);
        List<KeyValuePair<FormulaEntity, FormulaEntity>> result = [];
        foreach ((FormulaEntity target, List<FormulaEntity> sourceFilters) in formulaFields)
        {
            Core.DTOs.DataSetFields.DataSetFieldDTO targetField = _formulasService.GetField(target.Field, target.Source, applicationId);
            int sourceDatasetId = targetField.DataSetId;
            foreach (FormulaEntity sourceFilter in sourceFilters)
            {
                Core.DTOs.DataSetFields.DataSetFieldDTO sourceField = _formulasService.GetField(sourceFilter.Field, sourceFilter.Source, applicationId);
                // Fields in the same dataset are treated as bound without a check; for example,
                // with the target in dataset 3, a filter in dataset 3 is skipped, while a filter
                // in dataset 5 is added only if the two fields are not connected.
                if (sourceField.DataSetId != sourceDatasetId)
                {
                    if (!_dataConfigService.CheckFieldsConnectivity([targetField.Id, sourceField.Id]))
                    {
                        // The key is the target and the value is the filter, which is how the
                        // caller unpacks each pair.
                        result.Add(KeyValuePair.Create(target, sourceFilter));
                    }
                }
            }
        }
        return result;

    }
}
