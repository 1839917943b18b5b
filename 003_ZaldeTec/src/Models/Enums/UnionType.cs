namespace ZaldeTec.Models.Enums;

/// <summary>
/// Объединение таблиц
/// </summary>
public enum UnionType 
{
    ///<summary>
    /// объединение
    /// </summary>
    all,
    
    ///<summary>
    /// пересечение
    /// </summary>
    distinct
}
