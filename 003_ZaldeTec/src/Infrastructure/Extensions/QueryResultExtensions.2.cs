using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.Infrastructure.Extensions;

public static class QueryResultExtensions
{
    /// <summary>
    /// Заменяет технические названия колонок в хешкодом на человеко понятные в отчётах, где колонки подставлены
    /// через формулы, и значения настроены по формуле.
    /// </summary>
    /// <param name="queryResult">Результат запроса.</param>
    /// <param name="dataConfigs">Данные конфигурации запроса.</param>
    public static void ReplaceHashCodeTitlesToFormulaOnMeasures(
        this QueryResult queryResult,
        IReadOnlyDictionary<string, DataConfig> dataConfigs)
    {
        // Only configs of the measures schema type contribute items. Other schema types are
        // ignored here.
        var dataConfigItems = dataConfigs.Values
            .Where(x => x.Type == GraphDataConfigSchemaType.measures)
            .SelectMany(x => x.Data);

        queryResult.ReplaceHashCodeTitlesToFormulaOnMeasures(dataConfigItems);
    }

    /// <summary>
    /// Заменяет технические названия колонок в хешкодом на человеко понятные в отчётах, где колонки подставлены
    /// через формулы, и значения настроены по формуле.
    /// </summary>
    /// <param name="queryResult">Результат запроса.</param>
    /// <param name="dataConfigItems">Данные колонок схемы measure.</param>
    public static void ReplaceHashCodeTitlesToFormulaOnMeasures(
        this QueryResult queryResult,
        IEnumerable<DataConfigItem> dataConfigItems)
    {
        // A null list leaves the result unchanged. An empty list also changes nothing, because no
        // field finds a match.
        if (dataConfigItems is null)
        {
            return;
        }

        // Materialised once so the lookup below doesn't re-enumerate the source for every field.
        var measureItems = dataConfigItems
            .Select(x => x.Properties)
            .ToArray();

        foreach (var queryFieldData in queryResult.QueryData.FieldData)
        {
            // The first matching item wins. Matching on OriginalFormula as well means a field
            // renamed by an earlier call still matches, so repeated calls give the same result.
            var measureItem = measureItems
                .FirstOrDefault(p => p.IsHashCodeTitle &&
                    (p.Title == queryFieldData.ColumnName || p.OriginalFormula == queryFieldData.ColumnName));

            if (measureItem is null)
            {
                continue;
            }

            // должны заменяться columnName и columnAlias на item.properties.title
            queryFieldData.ColumnName = queryFieldData.ColumnAlias = measureItem.OriginalFormula;
            // Must run after the assignment above, so Title ends up equal to OriginalFormula.
            measureItem.Title = queryFieldData.ColumnName;

            // на графиках не переименовывались labels формул; нужно FormatName
            measureItem.FormatName ??= measureItem.Title;
        }
    }
}
