namespace ZaldeTec.Core.Enums;

/// <summary>
/// Тип результата действия над элементом
/// Применяется для выбора действия при вырезании элемента из ЭРД
/// </summary>
public enum TypeResponseOperation
{
    /// <summary>
    /// Implicit values run from Create = 0 to Delete = 3.
    /// </summary>
    Create,
    Read,
    Update,
    Delete
}
