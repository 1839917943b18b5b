namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Enums;

/// <summary>
/// The lower-case names are the JSON text for ITypeDataConfigItem.Type, so renaming a member
/// changes what is read and written.
/// </summary>
public enum TypeDataConfigItemValue
{
    /// <summary>
    /// Для "Фильтрации"
    /// </summary>
    filter = 0,

    /// <summary>
    /// Для "Сортировки"
    /// </summary>
    sort = 1,

    /// <summary>
    /// Для "Первые N" / "Последние"
    /// </summary>
    top = 2
}

public enum TypePropertiesValue
{
    /// <summary>
    /// Для выбора поля из справочника
    /// </summary>
    field = 0,

    /// <summary>
    /// Для выбора расчетного поля
    /// </summary>
    formula = 1,
}

/// <summary>
/// No explicit values, so measures is 0 and dimensions is 1, following declaration order.
/// </summary>
public enum GraphDataConfigSchemaType
{
    /// <summary>
    /// Для Мер
    /// </summary>
    measures,

    /// <summary>
    /// Для Измерений
    /// </summary>
    dimensions
}
