/*
 * Marks the end of a division at a nesting level and carries the child expression properties.
 * DeepCopy calls DeepCopy on each child, so a copy shares no child objects with the original.
 */
using ZaldeTec.Core.Enums.Attributes.Formulas.Functions;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

[PixGroup(PixGroupPropertyEnum.DivisionExpression)]
public record struct EndDivisionExpressionProperties : IDivisionExpressionProperties
{
    /// <summary>
    /// The list is stored by reference, so changes the caller makes to it afterwards are visible
    /// through PropertiesList.
    /// </summary>
    public EndDivisionExpressionProperties(int level, List<IBaseExpressionProperties> propertiesList)
    {
        Level = level;
        PropertiesList = propertiesList;
    }

    public int Level { get; }

    public List<IBaseExpressionProperties> PropertiesList { get; }

    /// <inheritdoc />
    public IBaseExpressionProperties DeepCopy() =>
        new EndDivisionExpressionProperties(Level, PropertiesList.Select(static x => x.DeepCopy()).ToList());
}
