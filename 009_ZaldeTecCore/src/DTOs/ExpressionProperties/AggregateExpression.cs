namespace ZaldeTec.Core.DTOs.ExpressionProperties;

public record struct AggregateExpression(string FieldExpression, string AggregateExpressionValue)
{
    public string FieldExpression { get; set; } = FieldExpression;

    /// <summary>
    /// example: {0} where format contains {0} which is the string
    /// for replacement with Format
    /// </summary>
    public string AggregateExpressionValue { get; init; } = AggregateExpressionValue;

    /// <summary>
    /// Returns empty unless both parts are non-empty. The format "SUM({0})" with the field "Price"
    /// gives "SUM(Price)". A malformed format throws FormatException.
    /// </summary>
    public override string ToString()
    {
        if (!string.IsNullOrEmpty(AggregateExpressionValue) && !string.IsNullOrEmpty(FieldExpression))
        {
            return string.Format(AggregateExpressionValue, this.FieldExpression);
        }

        return string.Empty;
    }
}
