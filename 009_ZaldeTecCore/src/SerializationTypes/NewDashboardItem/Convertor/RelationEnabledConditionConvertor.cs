/*
 * Chooses between a formula-based and a field-based relation-enabled condition by the properties
 * present in the JSON object, runs the matching FluentValidation validator and returns the result;
 * Write serializes those two classes by their concrete types and throws NotSupportedException for
 * any other.
 */
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Convertor;

public sealed class RelationEnabledConditionConvertor : JsonConverter<IRelationEnabledCondition>
{
    public override IRelationEnabledCondition Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var doc = JsonDocument.ParseValue(ref reader);
        var root = doc.RootElement;
        // value_formula is checked first, so an object carrying both value_formula and field_id
        // becomes RelationEnabledConditionFormula.
        if (root.TryGetProperty("value_formula", out var _))
        {
            var formula = JsonSerializer.Deserialize<RelationEnabledConditionFormula>(root, options);
            var validator = new RelationEnabledConditionFormulaValidator();
            validator.Validate(formula!);
            return formula!;
        }
        // Reached only when value_formula is absent.
        if (root.TryGetProperty("field_id", out var _))
        {
            var field = JsonSerializer.Deserialize<RelationEnabledConditionField>(root, options);
            var validator = new RelationEnabledConditionFieldValidator();
            validator.Validate(field!);
            return field!;
        }
        // An object with neither property, such as {}, yields null.
        return null!;
    }

    public override void Write(Utf8JsonWriter writer, IRelationEnabledCondition value, JsonSerializerOptions options)
    {
        switch (value)
        {
            case RelationEnabledConditionField field:
                JsonSerializer.Serialize(writer, field, options);
                break;
            case RelationEnabledConditionFormula formula:
                JsonSerializer.Serialize(writer, formula, options);
                break;
            default:
                throw new NotSupportedException("Type not supported for serialization.");
        }
    }
}
