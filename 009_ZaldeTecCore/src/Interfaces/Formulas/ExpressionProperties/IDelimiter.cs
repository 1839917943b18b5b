namespace ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

/// <summary>
/// Интерфейс функции, в которой нужен разделитель, для всяких join и split.
/// </summary>
public interface IDelimiter
{
    /// <summary>
    /// Разделитель. По умолчанию <code>,</code>
    /// </summary>
    public string Delimiter { get; set; }
}
