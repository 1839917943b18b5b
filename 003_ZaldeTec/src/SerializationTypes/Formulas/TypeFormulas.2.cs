using System.ComponentModel.DataAnnotations;

namespace ZaldeTec.SerializationTypes.Formulas;

/// <summary>
/// Numbering starts at 0, unlike the geo and cache enums. So a default or unset value reads as
/// Aggregation rather than as an undefined member.
/// </summary>
public enum TypeFormulas 
{
    /// <summary>
    /// Аггрегация
    /// </summary>
    [Display(Name = "Аггрегация")]
    Aggregation = 0,
        
    /// <summary>
    /// Получение выделенных записей
    /// </summary>
    [Display(Name = "Получение выделенных записей")]
    GetFieldSelection = 1,
        
    /// <summary>
    /// Получить количество выделенных записей
    /// </summary>
    [Display(Name = "Получить количество выделенных записей")]
    GetCountSelected = 2,
        
    /// <summary>
    /// Аггрегация GardeBex
    /// </summary>
    [Display(Name = "Аггрегация GardeBex")]
    GardeBexAggr = 3,
        
    /// <summary>
    /// Математическая функция
    /// </summary>
    [Display(Name = "Математическая функция")]
    MathFunction = 4
}
