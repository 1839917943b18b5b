using System.ComponentModel.DataAnnotations;

namespace ZaldeTec.SerializationTypes;

/// <summary>
/// Values start at 1, so a default or uninitialised value of 0 matches no member.
/// </summary>
public enum FromCacheState
{
    /// <summary>
    /// Без кэширования
    /// </summary>
    [Display(Name = "Без кэширования", Description = "Без кэширования")]
    Raw = 1,

    /// <summary>
    /// Первичное кэширование
    /// </summary>
    [Display(Name = "Первичное кэширование", Description = "Первичное кэширование")]
    PrimaryCache = 2,

    /// <summary>
    /// Кэширование
    /// </summary>
    [Display(Name = "Кэширование", Description = "Кэширование")]
    Cache = 3
}
