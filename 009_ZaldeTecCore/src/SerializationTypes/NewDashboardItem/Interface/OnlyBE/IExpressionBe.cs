using ZaldeTec.Core.Interfaces.Formulas.Expression;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Interface.OnlyBE;

/// <summary>
/// Keeps the parsed parts next to the original formula text. IsDeleted is a plain bool here but
/// nullable in IDataConfigItemProperties.
/// </summary>
public interface IExpressionBe
{
    /// <summary>
    /// Массив Id полей
    /// </summary>
    public int[] FieldIds { get; set; }

    /// <summary>
    /// Перечень форматированных частей формулы
    /// </summary>
    public List<IBaseExpressionProperties> FormulaExpressionPropertiesList { get; set; }

    /// <summary>
    /// Исходная формула
    /// </summary>
    public string OriginalFormula { get; set; }

    /// <summary>
    /// Необходимо удалить при сохранении
    /// </summary>
    public bool IsDeleted { get; set; }
}
