namespace ZaldeTec.Core.Enums.GardeBex;

/// <summary>
/// Представляет тип интервала в оконных и аналитических функциях для баз данных, использующих диалект SQL.
/// </summary>
public enum IntervalType
{
    /// <summary>
    /// Values rise with unit length, from Second at 0 to Year at 7, so comparing two values
    /// compares their unit sizes.
    /// </summary>
    Second = 0,
    Minute = 1,
    Hour = 2,
    Day = 3,
    Week = 4,
    Month = 5,
    Quarter = 6,
    Year = 7,
}
