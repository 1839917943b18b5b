/*
 * Converts conditional-formatting rules between a nested view-model shape (graph config key, then
 * target field, then data group, then rules) and flat repository models that refer to dashboard
 * item fields by id. View keys carry "flat:" and "rule:" prefixes that the repository side lacks:
 * MapToViewModel adds them and MapToRepositoryModelAsync strips them, resolving field keys to ids
 * through one field query in GetFlatKeyToIdMappingAsync. CopyRepositoryModelsAsync rebuilds input
 * models from stored output models against the fields of a given dashboard item, matching by flat
 * key. The other static helpers interpret rule results, collect Min/Max keys for one fixed graph
 * config key, and detect formula source fields with no formula.
 */
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.Core.Enums.DataConfigsAdditional;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.RepositoryModel.ConditionalFormatting;
using ZaldeTec.Services.Interfaces.RepositoryService;

namespace ZaldeTec.Services;

public sealed class ConditionalService : IConditionalService {
    /// <summary>
    /// Used only by the two async mapping paths to load dashboard item fields by flat key.
    /// </summary>
    readonly IDashboardItemFieldService _dashboardItemFieldService;

    public ConditionalService(IDashboardItemFieldService dashboardItemFieldService) {
        _dashboardItemFieldService = dashboardItemFieldService;
    }

    /// <summary>
    /// Worked cases: " 1 " gives true and "2" gives false through the int branch; "True" or "false"
    /// go through bool.TryParse, which ignores case; "yes" and "y" match only exactly, so "Yes" or
    /// " yes" fall through to false, as do null and whitespace.
    /// </summary>
    public static bool CheckRuleResult(string valueForCheck) {
        if (string.IsNullOrWhiteSpace(valueForCheck)) return false;
        if (int.TryParse(valueForCheck.Trim(), out var intValue)) return intValue == 1;
        if (bool.TryParse(valueForCheck.Trim(), out var booleanValue)) return booleanValue;
        if (valueForCheck is "yes" or "y") {
            return true;
        }

        return false;
    }
    
    public static string? GetFlatDataKeyWithoutPrefix(string? flatDataKey) {
        // Replace removes every "flat:" occurrence, not only a leading one, and null passes
        // through; for example "flat:sales" becomes "sales", and "sales" is returned unchanged.
        return flatDataKey?.Replace("flat:", "", StringComparison.Ordinal);
    }
    
    public static string GetFlatDataKeyWithPrefix(string flatDataKey) {
        return $"flat:{flatDataKey}";
    }

    public static List<ConditionalFormatViewModel> MapToViewModel(IEnumerable<ConditionalFormatOutputRepositoryModel> repositoryModels) {
        var result = new List<ConditionalFormatViewModel>();
        // Each distinct GraphConfigKey becomes one view model, and every repository model in that
        // group becomes one target entry under it.
        foreach (var grouping in repositoryModels.GroupBy(x => x.GraphConfigKey)) {
            var vm = new ConditionalFormatViewModel { GraphConfigPropertyKey = grouping.Key };
            var targetFieldRelated = new List<TargetFieldRelatedConditionalFormatViewModel>();
            foreach (var model in grouping) {
                // An empty or null TargetFieldKey becomes "global"; otherwise the key gains the
                // prefix, so "sales" becomes "flat:sales". MapToRepositoryModelAsync reverses this
                // by treating "global" and empty keys as a null TargetFieldId.
                targetFieldRelated.Add(new TargetFieldRelatedConditionalFormatViewModel {
                    FieldKey = string.IsNullOrEmpty(model.TargetFieldKey)
                        ? "global"
                        : GetFlatDataKeyWithPrefix(model.TargetFieldKey),
                    DataRelated = new List<DataRelatedConditionalFormatViewModel>() {
                        new() {
                            // Every target gets exactly one data group named "common". Its rules
                            // are ordered by SortOrder and their keys gain "rule:". A null Min or
                            // Max key becomes an empty string, which the reverse mapping reads
                            // back as a null id.
                            Data = "common",
                            Rules = model.Rules.OrderBy(x => x.SortOrder).Select(x => new ConditionalFormatRuleViewModel {
                                    Key = $"rule:{x.Key}",
                                    Then = x.Then,
                                    SortOrder = x.SortOrder,
                                    FormulaFieldKey = GetFlatDataKeyWithPrefix(x.Formula),
                                    MinFieldKey = x.MinFlatKey == null ? string.Empty : GetFlatDataKeyWithPrefix(x.MinFlatKey),
                                    MaxFieldKey = x.MaxFlatKey == null ? string.Empty : GetFlatDataKeyWithPrefix(x.MaxFlatKey),
                                }
                            ).ToList(),
                            Target = model.Target,
                        }
                    }
                });
            }

            vm.TargetRelated = targetFieldRelated;
            result.Add(vm);
        }

        return result;
    }

    public async Task<List<ConditionalFormatInputRepositoryModel>> MapToRepositoryModelAsync(
        int dashboardItemId,
        ConditionalFormatViewModel[] viewModels,
        CancellationToken cToken = default
    ) {

        // A null or empty array returns an empty list without querying fields.
        if (viewModels is null || viewModels.Length == 0) {
            return new List<ConditionalFormatInputRepositoryModel>();
        }
        // The map is keyed by unprefixed flat keys, so every lookup below strips "flat:" first.
        var flatKeyToIdMap = await GetFlatKeyToIdMappingAsync(dashboardItemId, viewModels, cToken);
        
        // The loops walk the helper's result rather than the raw view models; the helper is given
        // only the keys that were found as fields.
        var conditionalFormats =
            ConditionalFormatHelper.ClearConditionalFormatsTargetRelated(viewModels, flatKeyToIdMap.Keys);
        
        var result = new List<ConditionalFormatInputRepositoryModel>();
        
        foreach (var viewModel in conditionalFormats) {
            foreach (var targeRelated in viewModel.TargetRelated) {
                foreach (var dataRelated in targeRelated.DataRelated) {
                    // One repository model is produced per data group, so a target with several
                    // data groups yields several models with the same GraphConfigKey and
                    // TargetFieldId. A null Target defaults to ConditionalFormatTargets.Values.
                    var repositoryModel = new ConditionalFormatInputRepositoryModel {
                        GraphConfigKey = viewModel.GraphConfigPropertyKey,
                        TargetFieldId = !string.Equals(targeRelated.FieldKey, "global", StringComparison.Ordinal) && !string.IsNullOrEmpty(targeRelated.FieldKey)
                            ? flatKeyToIdMap[GetFlatDataKeyWithoutPrefix(targeRelated.FieldKey)!]
                            : null,
                        Target = dataRelated.Target ?? ConditionalFormatTargets.Values,
                        Rules = new List<ConditionalFormattingRuleInputRepositoryModel>(),
                    };
        
                    foreach (var rule in dataRelated.Rules) {
                        // FormulaFieldKey is always looked up, while blank Min and Max keys become
                        // null ids. Every key that is looked up must be in the map, or the
                        // dictionary indexer throws KeyNotFoundException.
                        var rulesForInsert =  new ConditionalFormattingRuleInputRepositoryModel {
                            Key = rule.Key.Replace("rule:", "", StringComparison.Ordinal),
                            Then = rule.Then,
                            SortOrder = rule.SortOrder,
                            SourceFieldId = flatKeyToIdMap[GetFlatDataKeyWithoutPrefix(rule.FormulaFieldKey)!],
                            MinFieldId = string.IsNullOrWhiteSpace(rule.MinFieldKey) ? null : flatKeyToIdMap[GetFlatDataKeyWithoutPrefix(rule.MinFieldKey)!],
                            MaxFieldId = string.IsNullOrWhiteSpace(rule.MaxFieldKey) ? null : flatKeyToIdMap[GetFlatDataKeyWithoutPrefix(rule.MaxFieldKey)!],
                        };
        
                        repositoryModel.Rules.Add(rulesForInsert);
                    }
                    result.Add(repositoryModel);
                }
            }
        }

        return result;
    }
    
    public async Task<ICollection<ConditionalFormatInputRepositoryModel>> CopyRepositoryModelsAsync(
        int dashboardItemId,
        IReadOnlyCollection<ConditionalFormatOutputRepositoryModel> formatOutputRepositoryModel,
        CancellationToken cToken = default
    ) {
        // Null or empty input returns an empty array without querying.
        if (formatOutputRepositoryModel is null ||
            formatOutputRepositoryModel.Count == 0) {
            return Array.Empty<ConditionalFormatInputRepositoryModel>();
        }
        
        // Stored keys have no "flat:" prefix, so they are queried as they are. Union removes
        // duplicates, so a field used both as a target and as a rule source is requested once.
        var flatKeys = formatOutputRepositoryModel
            .Select(key => key.TargetFieldKey)
            .Where(key => !string.IsNullOrEmpty(key))
            .Union(
                formatOutputRepositoryModel
                    .SelectMany(y => y.Rules)
                    .SelectMany(rule => new[] {rule.Formula, rule.MinFlatKey, rule.MaxFlatKey})
                    .Where(key => !string.IsNullOrEmpty(key))
            )
            .ToArray();
        
        var fields = await _dashboardItemFieldService
            .GetAllWhereAsync(new DashboardItemFieldRepositoryFilter {
                FlatDataKey = new() {ContainsIn=flatKeys},
                DashboardItemId = new () {Equal = dashboardItemId}
            }, cToken);
        
        // When no key matches a field of the given dashboard item, nothing is copied, including
        // formats whose target is global.
        if (!fields.Any()) {
            return Array.Empty<ConditionalFormatInputRepositoryModel>();
        }

        // ToDictionary throws ArgumentException if two returned fields share a FlatDataKey.
        var flatKeyToId = fields.ToDictionary(k => k.FlatDataKey, v => v.Id);

        List<ConditionalFormatInputRepositoryModel> result = new();
        foreach (var format in formatOutputRepositoryModel) {
            // As in MapToRepositoryModelAsync, "global" or an empty key gives a null
            // TargetFieldId; any other key must exist among the fetched fields.
            var repositoryModel = new ConditionalFormatInputRepositoryModel {
                GraphConfigKey = format.GraphConfigKey,
                TargetFieldId = !string.Equals(format.TargetFieldKey, "global", StringComparison.Ordinal) && !string.IsNullOrEmpty(format.TargetFieldKey)
                    ? flatKeyToId[format.TargetFieldKey]
                    : null,
                Target = format.Target,
                Rules = new List<ConditionalFormattingRuleInputRepositoryModel>(),
            };

            foreach (var rule in format.Rules) {
                // Formula is looked up as stored, while Min and Max keys pass through the prefix
                // strip first, which changes nothing for keys that have no prefix.
                var rulesForInsert =  new ConditionalFormattingRuleInputRepositoryModel {
                    Key = rule.Key.Replace("rule:", "", StringComparison.Ordinal),
                    Then = rule.Then,
                    SortOrder = rule.SortOrder,
                    SourceFieldId = flatKeyToId![rule.Formula],
                    MinFieldId = string.IsNullOrWhiteSpace(rule.MinFlatKey) ? null : flatKeyToId[GetFlatDataKeyWithoutPrefix(rule.MinFlatKey)!],
                    MaxFieldId = string.IsNullOrWhiteSpace(rule.MaxFlatKey) ? null : flatKeyToId[GetFlatDataKeyWithoutPrefix(rule.MaxFlatKey)!],
                };
        
                repositoryModel.Rules.Add(rulesForInsert);
            }
            
            result.Add(repositoryModel);
        }

        return result;
    }
    
    async Task<Dictionary<string, int>> GetFlatKeyToIdMappingAsync(
        int dashboardItemId,
        ConditionalFormatViewModel[] viewModels,
        CancellationToken cToken = default) {

        // Builds one filter: the unprefixed target keys, including "global" when present, joined
        // with every non-empty rule key, all restricted to the given dashboard item. Keys with no
        // matching field simply have no entry in the map.
        var dashboardItemFields = await _dashboardItemFieldService
            .GetAllWhereAsync(new DashboardItemFieldRepositoryFilter {
                FlatDataKey = new() {
                    ContainsIn = viewModels
                        .SelectMany(y => y.TargetRelated)
                        .Where(x => x.FieldKey is not null)
                        .Select(y => GetFlatDataKeyWithoutPrefix(y.FieldKey)!)
                        .Union(viewModels.
                            SelectMany(y => y.TargetRelated)
                            .SelectMany(y => y.DataRelated)
                            .SelectMany(y => y.Rules)
                            .SelectMany(rule => new[] {rule.FormulaFieldKey, rule.MinFieldKey, rule.MaxFieldKey})
                            .Where(key => !string.IsNullOrEmpty(key))
                            .Select(key => GetFlatDataKeyWithoutPrefix(key)!)).ToArray()
                },
                DashboardItemId = new () {Equal = dashboardItemId}
            }, cToken);

        // Keys are the fields' stored unprefixed FlatDataKey; duplicate keys would make
        // ToDictionary throw.
        return dashboardItemFields.ToDictionary(k => k.FlatDataKey, v => v.Id);
    }
    
    public static HashSet<string> GetHistogramFormatKeys(DataConfigAdditional dataConfigAdditional) {
        var conditionalFormatViewModels = dataConfigAdditional.ConditionalFormatViewModels;
        
        // A null list gives an empty set. Otherwise only formats whose GraphConfigPropertyKey
        // equals the fixed key are read. Null or empty target, data and rule collections are
        // skipped at each level, blank Min/Max keys are dropped, and keys keep their view prefix;
        // the ordinal set removes duplicates.
        return conditionalFormatViewModels is null 
            ? new HashSet<string>(StringComparer.Ordinal) 
            : conditionalFormatViewModels
                .Where(cf => cf.GraphConfigPropertyKey.Equals("ef19685933165fc3de2b5141", StringComparison.Ordinal)
                          && !cf.TargetRelated.IsNullOrEmpty())
                .SelectMany(cf => cf.TargetRelated)
                .Where(tr => 
                    !tr.DataRelated.IsNullOrEmpty())
                .SelectMany(tr => tr.DataRelated)
                .Where(dr => !dr.Rules.IsNullOrEmpty())
                .SelectMany(dr => dr.Rules)
                .SelectMany(rule => new[] {rule.MinFieldKey, rule.MaxFieldKey})
                .Where(key => !string.IsNullOrWhiteSpace(key))
                .ToHashSet(StringComparer.Ordinal);
    }
    
    /// <summary>
    /// Returns true when the source list is null. It also returns true when a formula-type item with
    /// Id 0 and no formula has a Title exactly equal to fieldKey.
    /// </summary>
    public static bool IsConditionalFormatFormulaEmpty(string fieldKey, List<DataConfigItem> conditionalFormatSourceFields) {
        // An empty list gives false, because Any finds no match; Title must equal fieldKey
        // exactly, including case.
        return conditionalFormatSourceFields is null ||
               conditionalFormatSourceFields.Any(x => 
                   x.Type == Core.Enums.ConfigValueType.formula && 
                   x.Properties.Id == 0 &&
                   string.IsNullOrEmpty(x.Properties.Formula) && 
                   x.Properties.Title.Equals(fieldKey, StringComparison.Ordinal));
    }
}
