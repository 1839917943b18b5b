using System.Text.Json.Serialization;

namespace ZaldeTec.Models.Enums;

/// <summary>
/// Тип трансформации
/// </summary>
public enum DataSetTransformationType
{
    /// <summary>
    /// Удаление
    /// </summary>
    delete,

    /// <summary>
    /// Переименование
    /// </summary>
    rename,

    /// <summary>
    /// Дублирование
    /// </summary>
    duplicate,

    /// <summary>
    /// Смена типа данных
    /// </summary>
    change_type,

    /// <summary>
    /// Сортировка
    /// </summary>
    sort,

    /// <summary>
    /// Фильтрация
    /// </summary>
    filter,

    /// <summary>
    /// Поиск и замена значений
    /// </summary>
    rows,

    /// <summary>
    /// Поиск и замена заголовка
    /// </summary>
    header,

    /// <summary>
    /// По маске
    /// </summary>
    replace,

    /// <summary>
    /// Регистр
    /// </summary>
    letter_case,

    /// <summary>
    /// По словарю
    /// </summary>
    extraction,

    /// <summary>
    /// Вычисляемое поле
    /// </summary>
    calculated_column,

    /// <summary>
    /// Объединение таблиц по условию
    /// </summary>
    join,

    /// <summary>
    /// Объединение таблиц
    /// </summary>
    union,

    /// <summary>
    /// Разделение колонки
    /// </summary>
    split,

    /// <summary>
    /// Объединение колонок
    /// </summary>
    unsplit,

    /// <summary>
    /// Уникальные значения
    /// </summary>
    unique,

    /// <summary>
    /// Отменить сводную таблицу
    /// </summary>
    unpivot,

    /// <summary>
    /// Заполнить значения
    /// </summary>
    fill,

    /// <summary>
    /// Группировать
    /// </summary>
    group_by,

    /// <summary>
    /// Транспонировать таблицу
    /// </summary>
    transpose,

    /// <summary>
    /// Сохранить выбранные колонки, удалить остальные
    /// </summary>
    delete_other,

    /// <summary>
    /// Из географической точки в GeoJSON
    /// </summary>
    geojson
}
