using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

namespace ZaldeTec.Core.Interfaces.Formulas.Extension;

/// <summary>
/// Интерфейс выражений, методы расчета которых предполагают обработку данных в числовом формате (например, функции min, max, avg)
/// </summary>
public interface IAggrFunctionExpression
{
    /// <summary>
    /// Хранит перечень дополнительных полей в группировке "Рассчитать для"
    /// </summary>
    List<AggrGroupByField> AggrGroupByFields { get; set; }
}
