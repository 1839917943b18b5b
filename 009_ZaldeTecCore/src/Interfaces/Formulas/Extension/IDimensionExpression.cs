/*
 * Settable integer Id and Title pair for a dimension expression.
 */
namespace ZaldeTec.Core.Interfaces.Formulas.Extension;

public interface IDimensionExpression
{
    public int Id { get; set; }
    public string Title { get; set; }
}
