/*
 * Holds an is-null test on an item named by Id and Title at a given nesting level. Deconstruct
 * yields the three values in constructor order.
 */
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.Extension;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

public record struct IsNullExpressionProperties : IBaseExpressionProperties, IDimensionExpression
{
    public IsNullExpressionProperties(int Level, int Id, string Title) : this()
    {
        this.Level = Level;
        this.Id = Id;
        this.Title = Title;
    }

    public int Level { get; set; }

    public int Id { get; set; }

    public string Title { get; set; }

    public IBaseExpressionProperties DeepCopy()
    {
        // The with expression copies all three properties. Title is set to its own value, so the
        // copy equals this one.
        return this with { Title = Title };
    }

    public readonly void Deconstruct(out int Level, out int Id, out string Title)
    {
        Level = this.Level;
        Id = this.Id;
        Title = this.Title;
    }
}
