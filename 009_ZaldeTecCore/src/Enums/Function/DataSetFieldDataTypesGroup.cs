namespace ZaldeTec.Core.Enums.Function;

/// <summary>
/// Представляет типы данных полей набора данных для использования в контексте кэширования.
/// </summary>
public enum DataSetFieldDataTypesGroup
{
    /// <summary>
    /// Представляет все типы данных полей набора данных: числа, логический, строки и даты.
    /// </summary>
    All = 0,
    /// <summary> 
    /// Представляет только числовой тип данных полей набора данных.
    /// </summary>
    Numeric = 1,
    /// <summary>
    /// Представляет только числовой и логический типы данных полей набора данных.
    /// </summary>
    NumericAndBoolean = 2
}
