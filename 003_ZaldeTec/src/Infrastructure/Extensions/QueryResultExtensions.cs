/*
 * Renames measure columns whose titles are hash codes back to their original formula. The new name
 * is written to the field's column name, the field's alias and the measure's title. The dictionary
 * overload takes the items of measures-type configs and passes them to the item overload.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.SerializationTypes;

namespace ZaldeTec.Infrastructure.Extensions;

public static class QueryResultExtensions
{
    public static void ReplaceHashCodeTitlesToFormulaOnMeasures(this QueryResult queryResult,
        IReadOnlyDictionary<string, DataConfig> dataConfigs)
    {
        var dataConfigItems = dataConfigs.Values
            .Where(x => x.Type == GraphDataConfigSchemaType.measures)
            .SelectMany(x => x.Data);
        queryResult.ReplaceHashCodeTitlesToFormulaOnMeasures(dataConfigItems);
    }

    public static void ReplaceHashCodeTitlesToFormulaOnMeasures(this QueryResult queryResult,
        IEnumerable<DataConfigItem> dataConfigItems)
    {
        // A null item sequence leaves the result unchanged.
        if (dataConfigItems == null) return;
        var properties = dataConfigItems.Select(x => x.Properties).ToArray();
        foreach (var queryField in queryResult.QueryData.FieldData)
        {
            // A field matches on either the title or the original formula. After a rename the
            // title equals the formula, so a second call still matches. The first matching
            // property wins.
            var sdf = properties.FirstOrDefault(p =>
                p.IsHashCodeTitle && (p.Title == queryField.ColumnName || p.OriginalFormula == queryField.ColumnName));
            if (sdf != null)
            {
                // Titles ending in the extra-hints suffix get their name from
                // FormulaHelper.ExtraHintsName instead of the raw formula.
                var newTitle = sdf.Title.EndsWith("_ExtraHints_", StringComparison.Ordinal)
                    ? FormulaHelper.ExtraHintsName(sdf.OriginalFormula)
                    : sdf.OriginalFormula;
                // This also changes sdf.Title on the shared properties object that the caller
                // passed in.
                queryField.ColumnName = queryField.ColumnAlias = sdf.Title = newTitle;
                // FormatName is set only when it is still null.
                sdf.FormatName ??= sdf.OriginalFormula;
            }
        }
    }
}
