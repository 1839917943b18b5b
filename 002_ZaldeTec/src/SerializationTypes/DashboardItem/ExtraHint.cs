/*
 * Holds a hint payload of named data configs and current keys. Validate reports an error if both
 * are absent, or if two configs share the same formula and format name pair.
 */
using System.Data;
using System.Text.Json.Serialization;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Exceptions.Concrete;

namespace ZaldeTec.SerializationTypes.DashboardItem;

public sealed class ExtraHint
{
    [JsonPropertyName("flat_data_configs")]
    public Dictionary<string, DataConfigItem>? FlatDataConfigs { get; set; }
    [JsonPropertyName("current_keys")]
    public List<string>? CurrentKeys { get; set; }

    public IOperationResult<ExtraHint> Validate()
    {
        // This fails only when both collections are null or empty. For example, no configs but one
        // current key passes this check.
        if (FlatDataConfigs is null || FlatDataConfigs.Count is 0)
        {
            if (CurrentKeys is null || CurrentKeys.Count is 0)
            {
                return OperationResult.Error<ExtraHint>(
                        new FieldDoesntExistException(nameof(FlatDataConfigs), "EmptyHintFields"));
            }
        }

        // This counts distinct (Formula, FormatName) pairs. With three configs where two share a
        // pair, 2 != 3 and the hint is rejected. If FlatDataConfigs is null, both sides are null
        // and the check passes.
        if (FlatDataConfigs?.Values
                .Select(x => (x.Properties.Formula, x.Properties.FormatName))
                .Distinct().Count() != FlatDataConfigs?.Count)
        {
            return OperationResult.Error<ExtraHint>(new DuplicateNameException("DuplicateHint"));
        }

        return OperationResult.Success(this);
    }
}
