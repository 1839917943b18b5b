/*
 * Translates formula text between its user-facing form, where fields are written 'DataSet'[Alias]
 * and saved formulas [Title], and a stored form built from id placeholders. It also collects the
 * field ids a formula depends on. Every lookup goes through the injected application data
 * container: DataSetFields resolves names or ids to fields, and Formulas resolves titles or ids to
 * saved formulas. Field extraction either parses the formula with FormulaGenerator or, in SQL
 * mode, scans it with a regex, then recurses into each [Title] reference. Unresolved names raise
 * FieldNotFoundException or FormulaNotFoundException instead of being skipped.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Localization;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.ApiControllers.Formulas;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.DTOs.Formulas;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;
using ZaldeTec.Formulas.Helpers.NameReplacers;
using ZaldeTec.Formulas.Helpers.NameReplacers.ByRegex.FullName;
using ZaldeTec.Formulas.Helpers.NameReplacers.Decorators.Lightweight;
using ZaldeTec.Formulas.Helpers.NameReplacers.Interfaces;
using ZaldeTec.Formulas.Models;
using ZaldeTec.Formulas.GardeBex.AST.Extensions;
using ZaldeTec.Formulas.GardeBex.Generators;
using ZaldeTec.Formulas.GardeBex.Models;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Services;

public class FormulaFieldsService : IFormulaFieldsService
{
    private readonly IApplicationDataContainer _applicationDataContainer;
    /// <summary>
    /// Handed to every FormulaGenerator built here; it is not used directly.
    /// </summary>
    private readonly IStringLocalizer<FormulasApiController> _localizer;

    /// <summary>
    /// Matches a bracketed formula title that is not preceded by a quote and optional whitespace,
    /// so field references are excluded. In 'Sales'[Amount] + [Margin] only [Margin] matches, with
    /// group 1 holding Margin; quotes, semicolons and brackets cannot appear inside the title.
    /// </summary>
    private const string FormulaPattern = @"(?<!'\s*)\[([^"";'\[\]]+)\]";
    private const string FieldIdPattern = @"{fieldId_\d+}";
    private const string FormulaIdPattern = @"{formulaId_\d+}";

    public FormulaFieldsService(
        IApplicationDataContainer applicationDataContainer,
        IStringLocalizer<FormulasApiController> localizer)
    {
        _applicationDataContainer = applicationDataContainer;
        _localizer = localizer;
    }

    /// <summary>
    /// Unlike GetFieldIdsFromFormula there is no empty-input guard, so the text goes straight to
    /// the parser. Only aggregated field references count, both here and in nested formulas, since
    /// the recursion passes this same method.
    /// </summary>
    public int[] GetAggregationFieldIdsFromFormula(string inputFormula, int appId)
    {
        var ids = GetFieldIds(GetAggregationalFieldAliases(inputFormula), appId);

        ids.AddRange(GetFieldIdsFromNestedFormulas(inputFormula, appId, GetAggregationFieldIdsFromFormula));

        // Nested formulas can reference the same field more than once, so duplicates are removed
        // only at this outermost step.
        return ids.Distinct().ToArray();
    }

    public int[] GetFieldIdsFromFormula(string inputFormula, int appId)
    {
        if (inputFormula.IsNullOrEmptyString()) return Array.Empty<int>();

        // The generator gets an empty dictionary plus every saved formula keyed as
        // Title_public_formula, so it can parse references to other formulas. All field aliases
        // are collected, not only aggregated ones.
        var aliases = new FormulaGenerator(_localizer, new Dictionary<string, string>(), GetPublicFormula())
            .GetTree(inputFormula)
            .GetFieldAliases();

        var ids = GetFieldIds(aliases, appId);

        ids.AddRange(GetFieldIdsFromNestedFormulas(inputFormula, appId, GetFieldIdsFromFormula));

        return ids.Distinct().ToArray();
    }

    /// <summary>
    /// Resolves each parsed entity to its field id in set iteration order. A miss throws rather
    /// than dropping the entity.
    /// </summary>
    private List<int> GetFieldIds(HashSet<FormulaEntity> entities, int appId)
    {
        List<int> fieldIds = new(entities.Count);

        foreach (var entity in entities)
        {
            var field = GetField(entity.Field, entity.Source, appId);

            if (field == default)
                throw new FieldNotFoundException($"Field '{entity.Source}'[{entity.Field}] not found",
                    $"'{entity.Source}'[{entity.Field}]");

            fieldIds.Add(field.Id);
        }

        return fieldIds;
    }

    /// <summary>
    /// Tries an ordinal match on the dataset name as written first. Then it tries the
    /// application-specific calendar name that NamingHelper.GetFullCalendarName builds from appId
    /// and dsName. Throws when neither matches, so callers never receive a default value.
    /// </summary>
    private DataSetFieldDTO GetField(string fieldAlias, string dsName, int appId)
    {
        var field = _applicationDataContainer
            .DataSetFields
            .FirstOrDefault(x => string.Equals(x.ColumnAlias, fieldAlias, StringComparison.Ordinal)
                && string.Equals(x.DataSetName, dsName, StringComparison.Ordinal));
        if (field != default) return field;

        field = _applicationDataContainer
            .DataSetFields
            .FirstOrDefault(x => string.Equals(x.ColumnAlias, fieldAlias, StringComparison.Ordinal)
                && string.Equals(x.DataSetName, NamingHelper.GetFullCalendarName(appId, dsName), StringComparison.Ordinal));
        if (field != default) return field;

        throw new FieldNotFoundException($"Field '{dsName}'[{fieldAlias}]",
            $"'{dsName}'[{fieldAlias}]");
    }

    /// <summary>
    /// mainFunc is the public method that called in, so each referenced formula's text is analysed
    /// the same way and its own nested references are followed in turn. Ids are appended without
    /// removing duplicates.
    /// </summary>
    private List<int> GetFieldIdsFromNestedFormulas(string inputFormula, int appId, Func<string, int, int[]> mainFunc)
    {
        var ids = new List<int>();

        var subFormulaPlaceholders = GetMatches(inputFormula, FormulaPattern);

        if (subFormulaPlaceholders.Length == 0) return ids;

        foreach (var match in subFormulaPlaceholders)
        {
            var formula = _applicationDataContainer
                .Formulas
                .FirstOrDefault(x => string.Equals(x.Title,
                    match.Value.Remove(match.Value.Length - 1, 1).Remove(0, 1), StringComparison.Ordinal));
            if (formula == default) throw new FormulaNotFoundException($"Formula {match.Value} not found", match.Value);

            ids.AddRange(mainFunc.Invoke(formula.FormulaText, appId));
        }

        return ids;
    }

    private static Match[] GetMatches(string sourceStr, string pattern) =>
        new Regex(pattern).Matches(sourceStr).ToArray();

    private Dictionary<string, string> GetPublicFormula() =>
        _applicationDataContainer.Formulas.ToDictionary(v => v.Title + "_public_formula", v => v.FormulaText);

    private HashSet<FormulaEntity> GetAggregationalFieldAliases(string sourceFormulaStr)
    {
        var formulaGenerator = new FormulaGenerator(_localizer, new Dictionary<string, string>(), GetPublicFormula());
        
        return formulaGenerator.GetTree(sourceFormulaStr).GetAggregationalFieldAliases();
    }

    /// <summary>
    /// Converts stored ids back into readable names. appId is not read.
    /// </summary>
    public string GetFormulaWithAlias(string inputFormula, int appId)
    {
        if (inputFormula.IsNullOrEmpty()) return string.Empty;

        var fieldsMatch = GetMatches(inputFormula, FieldIdPattern);

        var result = inputFormula;

        foreach (var fieldMatch in fieldsMatch)
        {
            // For {fieldId_42}, removing the braces leaves fieldId_42, and splitting on the
            // underscore yields 42.
            var fieldId = int.Parse(fieldMatch.Value.Remove(fieldMatch.Value.Length - 1, 1).Remove(0, 1).Split('_')[1]);
            var currentField = GetField(fieldId);
            if (currentField == default)
                throw new FieldNotFoundException($"Field with id {fieldId} not found in formula {inputFormula}");
            // string.Replace swaps every occurrence, so a repeated placeholder is fully handled by
            // its first match and later matches find nothing left to replace. Matches are taken
            // from inputFormula, so inserted names are never rescanned.
            result = result.Replace(NamingHelper.GetFieldIdInFormulaPattern(fieldId),
                $"'{currentField.Value.DataSetName}'[{currentField.Value.ColumnAlias}]");
        }

        var formulasMatch = GetMatches(inputFormula, FormulaIdPattern);

        foreach (var formulaMatch in formulasMatch)
        {
            var formulaId = int.Parse(formulaMatch.Value.Remove(formulaMatch.Value.Length - 1, 1).Remove(0, 1)
                .Split('_')[1]);
            var currentFormula = _applicationDataContainer!.Formulas.FirstOrDefault(x => x.Id == formulaId);
            if (currentFormula == default)
                throw new FormulaNotFoundException($"Formula with id {formulaId} not found in formulas {inputFormula}");
            // Formula placeholders become [Title], the same form FormulaPattern recognises.
            result = result.Replace(NamingHelper.GetFormulaIdPattern(formulaId), $"[{currentFormula.Title}]");
        }

        return result;
    }

    /// <summary>
    /// DataSetFieldDTO is a struct here, so a miss yields null and the caller compares against
    /// default.
    /// </summary>
    private DataSetFieldDTO? GetField(int fieldId) => _applicationDataContainer.DataSetFields.FirstOrDefault(x => x.Id == fieldId);
    
    /// <summary>
    /// Converts readable names into id placeholders. With recursive set, each formula reference is
    /// replaced by that formula's text in parentheses instead of by an id placeholder.
    /// </summary>
    public string GetFormulaWithIds(string inputFormula, int appId, bool isSqlMode = false, bool recursive = false)
    {
        var result = inputFormula;

        var formulaMap = _applicationDataContainer.Formulas
            .Select(x => new FormulaDTO(x.Id, x.Title, x.FormulaText, x.IsSqlMode))
            .ToDictionary(x => x.Title);

        var gardeBexFormulas = GetGardeBexFormulaTitles(inputFormula);

        while (gardeBexFormulas.Any())
        {
            // Match indexes refer to the string as it was before this pass. Each replacement
            // changes the length, so shift accumulates the difference and later indexes stay
            // correct; processing in ascending index order is what makes this hold. For [A] + [B]
            // with A's text x*2, [A] becomes (x*2), shift becomes 2, and [B] is replaced at 8
            // instead of 6.
            var shift = 0;
            foreach (var (fa, index) in gardeBexFormulas.OrderBy(x => x.index))
            {
                if (!formulaMap.TryGetValue(fa, out var formulaDto)) 
                    throw new FormulaNotFoundException($"Formula {fa} not found", fa);
                
                var formulaIdPattern = recursive ? $"({formulaDto.FormulaText})" 
                    : NamingHelper.GetFormulaIdPattern(formulaDto.Id);

                var startIndex = index + shift;

                var newResult = result.ReplaceAt($"[{fa}]",
                    formulaIdPattern, startIndex, StringComparison.Ordinal);

                shift = newResult.Length - result.Length + shift;

                result = newResult;
            }

            // Rescanning lets inlined text that itself contains [Title] references be expanded on
            // the next pass. The loop ends only when no references remain.
            gardeBexFormulas = GetGardeBexFormulaTitles(result);
        }

        HashSet<FormulaEntity>? gardeBexFields = null;
        if (!isSqlMode)
        {
            // Only in recursive mode do the inlined formulas' fields need replacing, so then the
            // expanded result is parsed; otherwise the original input is.
            var formulaStr = recursive ? result : inputFormula;
            gardeBexFields = GetAggregationalFieldAliases(formulaStr);
        }
        else
        {
            // SQL mode skips the parser and reads 'DataSet'[Field] pairs from the original input
            // with a regex.
            gardeBexFields = GetGardeBexFields(inputFormula);
        }

        var nameReplacerFactory =
            new ZaldeTec.Formulas.Helpers.NameReplacers.Decorators.Lightweight.ReplacerInFormulaLightweightFactory(
                new FullNameReplacerInFormulaByRegexFactory());
        foreach (var field in GetGardeBexFields(gardeBexFields, appId))
        {
            var nameForReplace =
                NamingHelper.GetDataSetDisplayName(field.FormulaEntity.Source, field.EtlTableType);
            var replacer = nameReplacerFactory.CreateDataSetFieldNameReplacer(result, nameForReplace);
            var fieldAlias = field.FormulaEntity.Field;
            var fieldIdPattern = NamingHelper.GetFieldIdInFormulaPattern(field.FieldId);
            replacer.ReplaceNameInFormula(fieldAlias, fieldIdPattern);
            result = replacer.Formula;
        }

        return result;
    }

    /// <summary>
    /// Group 1 is the title and group 0's index is where [Title] starts, which the replacement loop
    /// relies on.
    /// </summary>
    private static HashSet<(string formula, int index)> GetGardeBexFormulaTitles(string sourceStr) => 
        GetMatches(sourceStr, FormulaPattern)
            .Select(m => (m.Groups[1].Value, m.Groups[0].Index)).ToHashSet();
    

    private static HashSet<FormulaEntity> GetGardeBexFields(string sourceFormulaStr) =>
        GetGardeBexFieldRegex().Matches(sourceFormulaStr).Select(m => new FormulaEntity(m.Groups[1].Value, m.Groups[2].Value)).ToHashSet();

    private IEnumerable<GardeBexField> GetGardeBexFields(IReadOnlyCollection<FormulaEntity> gardeBexFields, int appId)
    {
        var gardeBexFieldEntities = gardeBexFields.Select(f =>
        {
            var gardeBexField = _applicationDataContainer.DataSetFields.FirstOrDefault(x => (x.DataSetName == f.Source
                    || x.DataSetName == NamingHelper.GetFullCalendarName(appId, f.Source))
                && x.ColumnAlias == f.Field);
            // Because the DTO is a struct, a miss returns a default whose Id is 0, which is
            // treated as not found.
            if (gardeBexField.Id == 0)
                throw new FieldNotFoundException($"Field '{f.Source}'[{f.Field}] not found",
                    $"'{f.Source}'[{f.Field}]");

            // The entity is rebuilt from the stored dataset name and alias, not from the text as
            // written.
            return new GardeBexField(new FormulaEntity(gardeBexField.DataSetName, gardeBexField.ColumnAlias), gardeBexField.EtlTableType, gardeBexField.Id);
        }).ToList();

        return gardeBexFieldEntities;
    }

    /// <summary>
    /// Group 1 captures the quoted dataset name and group 2 the bracketed alias: 'Sales'[Amount]
    /// gives Sales and Amount.
    /// </summary>
    private static Regex GetGardeBexFieldRegex() =>
        new("'([^']+)'\\[([^\\]]+)\\]");

    private static Match[] GetSqlMatches(string sourceStr) =>
        new Regex(@"'([^']+)'\[([^\]]+)\]").Matches(sourceStr.Trim()).ToArray();

    public int[] GetFieldIdsFromFormulaSql(string inputFormula, int appId)
    {
        var fieldMatches = GetSqlMatches(inputFormula);
        var ids = new List<int>();
        foreach (var match in fieldMatches)
        {
            // Numbered groups are named 1 and 2, so these lookups read the dataset name and alias.
            var dsName = match.Groups.Values.Single(x => x.Name == "1").Value;
            var alias = match.Groups.Values.Single(x => x.Name == "2").Value;

            var field = GetField(alias, dsName, appId);
            if (field == default)
                throw new FieldNotFoundException($"Field {match.Value} not found", match.Value);

            ids.Add(field.Id);
        }

        var subFormulaPlaceholders = GetMatches(inputFormula, FormulaPattern);
        if (subFormulaPlaceholders.Length == 0) return ids.ToArray();

        foreach (var match in subFormulaPlaceholders)
        {
            var formula = _applicationDataContainer
                .Formulas
                .FirstOrDefault(x => x.Title == match.Value.Remove(match.Value.Length - 1, 1).Remove(0, 1));
            if (formula == default) throw new FormulaNotFoundException($"Formula {match.Value} not found", match.Value);

            // Nested formulas are read as SQL too, and no de-duplication happens here, so the
            // returned ids may repeat.
            ids.AddRange(GetFieldIdsFromFormulaSql(formula.FormulaText, appId));
        }

        return ids.ToArray();
    }
}
