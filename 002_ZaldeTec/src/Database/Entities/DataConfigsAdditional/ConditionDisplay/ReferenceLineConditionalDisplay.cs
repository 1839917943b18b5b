/*
 * Conditional display owned by a reference line; ReferenceLine.ConditionalDisplay holds it as an
 * optional single record.
 */
namespace ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionDisplay;

public sealed class ReferenceLineConditionalDisplay : Abstract.ConditionalDisplay
{
    public ReferenceLines.ReferenceLine ReferenceLine { get; set; }
    public int ReferenceLineId { get; set; }
}
