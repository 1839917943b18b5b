/*
 * JSON-bound properties for formula measures, in a field-based form and a custom-value form that
 * also carries an expression id. A comparer defines equality for the field-based form by value.
 * Formula text, SQL mode flag and title are shared by both forms.
 */
using System.Text.Json.Serialization;
using FluentValidation;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Interface;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfig;

public record MeasureFormulaDataConfigItemProperties : AbstractFieldDataConfigItemProperties,
    IFormulaDataConfigItemProperties, IIdProperty, ITitle
{
    /// <summary>
    /// When Id is null, this attribute leaves "id" out of the written JSON entirely rather than
    /// writing null.
    /// </summary>
    [property: JsonPropertyName("id")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public new int? Id { get; set; }

    [property: JsonPropertyName("formula")]
    public string? Formula { get; set; }

    [property: JsonPropertyName("isSqlMode")]
    public bool IsSqlMode { get; set; }

    [property: JsonPropertyName("title")] public string? Title { get; set; }
}

/// <summary>
/// Derives from the base-level properties rather than the field-level ones, so the field id
/// compared in the comparer below is not part of this shape.
/// </summary>
public record CustomValueMeasureFormulaDataConfigItemProperties : AbstractBaseDataConfigItemProperties,
    IFormulaDataConfigItemProperties, IIdProperty, ITitle
{
    [property: JsonPropertyName("id")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public new int? Id { get; set; }

    [property: JsonPropertyName("formula")]
    public string? Formula { get; set; }

    [property: JsonPropertyName("isSqlMode")]
    public bool IsSqlMode { get; set; }

    [property: JsonPropertyName("title")] public string? Title { get; set; }

    [property: JsonPropertyName("expressionId")]
    public int? ExpressionId { get; set; }
}

public sealed class MeasureFormulaDataConfigItemPropertiesValidator : AbstractValidator<MeasureFormulaDataConfigItemProperties>
{
    public MeasureFormulaDataConfigItemPropertiesValidator()
    {
    }
}

public class MeasureFormulaDataConfigItemPropertiesComparer : IEqualityComparer<MeasureFormulaDataConfigItemProperties>
{
    /// <summary>
    /// Returns false when either side is null, even when both are null. Strings compare ordinally,
    /// so formulas "sum(a)" and "SUM(a)" make two items unequal.
    /// </summary>
    public bool Equals(MeasureFormulaDataConfigItemProperties? x, MeasureFormulaDataConfigItemProperties? y)
    {
        if (x == null || y == null)
        {
            return false;
        }

        return x.Id == y.Id
               && string.Equals(x.Formula, y.Formula, StringComparison.Ordinal)
               && x.IsSqlMode == y.IsSqlMode
               && string.Equals(x.Title, y.Title, StringComparison.Ordinal)
               && x.DashboardItemFieldId == y.DashboardItemFieldId;
    }

    /// <summary>
    /// Hashes the same five members that Equals compares, so items that compare equal always get
    /// equal hash codes.
    /// </summary>
    public int GetHashCode(MeasureFormulaDataConfigItemProperties obj)
    {
        return HashCode.Combine(obj.Id, obj.Formula, obj.IsSqlMode, obj.Title, obj.DashboardItemFieldId);
    }
}
