using System.Text.Json.Serialization;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Convertor;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;

/// <summary>
/// A relation condition: a field (<see cref="RelationEnabledConditionField"/>) or a formula
/// (<see cref="RelationEnabledConditionFormula"/>); the converter picks the kind from the JSON keys.
/// </summary>
[JsonConverter(typeof(RelationEnabledConditionConvertor))]
public interface IRelationEnabledCondition
{
}
