using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.Extension;

namespace ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

/// <summary>
/// Adds Separator and a MaxValues cap to aliasable, entity-bound expressions that carry a UId.
/// MaxValues is a plain int with no declared range.
/// </summary>
public interface IGetFieldSelectionExpressionProperties : IBaseExpressionProperties, IAliasableExpression, IEntityExpression, IUIdExpression
{
    string Separator { get; }

    /// <summary>
    /// Максимальное количество значений фильтра, которые могут вернуть из функции.
    /// <para>Обычно нужно для того, чтобы не перегружать запрос.</para>
    /// <para>Имейте в виду, что не во всех реализациях функций это может быть использовано.</para>
    /// </summary>
    int MaxValues { get; }
}
