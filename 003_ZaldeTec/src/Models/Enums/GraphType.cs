using System.Text.Json.Serialization;

namespace ZaldeTec.Models.Enums;

/// <summary>
/// Типы графов
/// </summary>
public enum GraphType
{
    /// <summary>
    /// An unset value is zero and maps to Unspecified, never to a chart type. Values are explicit
    /// and skip 27: funnel is 26 and treemap is 28. Keep the existing numbers and the gap when
    /// adding types. Member names mix lower case and camelCase, so any text form follows them
    /// exactly.
    /// </summary>
    Unspecified = 0,

    /// <summary>
    /// Линейный график
    /// </summary>
    line = 1,

    /// <summary>
    /// Диаграмма с областями
    /// </summary>
    area = 2,

    /// <summary>
    /// Столбчатая диаграмма
    /// </summary>
    column = 3,

    /// <summary>
    /// Гистограмма
    /// </summary>
    bar = 4,

    /// <summary>
    /// Круговая диаграмма
    /// </summary>
    pie = 5,

    /// <summary>
    /// Таблица
    /// </summary>
    table = 6,

    /// <summary>
    /// Сводная таблица
    /// </summary>
    pivot_table = 7,

    /// <summary>
    /// Индикатор
    /// </summary>
    kpi = 8,

    /// <summary>
    /// Контрольный показатель 
    /// </summary>
    gauge = 9,

    /// <summary>
    /// Диаграмма выход/прибыль
    /// </summary>
    bubble = 10,

    /// <summary>
    /// Фильтр
    /// </summary>
    filter = 11,

    /// <summary>
    /// Изображение
    /// </summary>
    image = 12,

    /// <summary>
    /// Смешанная диаграмма с накоплением
    /// </summary>
    combo = 13,

    /// <summary>
    /// Каскадная диаграмма
    /// </summary>
    waterfall = 14,

    /// <summary>
    /// Настраиваемый галра JS
    /// </summary>
    js = 15,

    /// <summary>
    /// Динамическая карта на огнове Mapbox GL
    /// </summary>
    map = 16,

    /// <summary>
    /// Кнопка
    /// </summary>
    button = 17,

    /// <summary>
    /// Контейнер
    /// </summary>
    container = 18,

    /// <summary>
    /// График процесса
    /// </summary>
    process_graph = 19,

    /// <summary>
    /// Тепловая карта
    /// </summary>
    geoheatmap = 20,

    /// <summary>
    /// Географическая карта
    /// </summary>
    geomap = 21,

    /// <summary>
    /// Диаграмма Санки
    /// </summary>
    sankey = 22,

    /// <summary>
    /// Многофункциональная таблица JS
    /// </summary>
    jsTable = 23,

    /// <summary>
    /// Лепестковая диаграмма
    /// </summary>
    radar = 24,

    /// <summary>
    /// Текст
    /// </summary>
    text = 25,

    /// <summary>
    /// Воронка аналитики
    /// </summary>
    funnel = 26,

    /// <summary>
    /// Карта дерева
    /// </summary>
    treemap = 28,

    /// <summary>
    /// Элемент управления данными
    /// </summary>
    variableControl = 29,

    /// <summary>
    /// График контрибуции
    /// </summary>
    heatmap = 30,

    /// <summary>
    /// Ящик с усами
    /// </summary>
    boxPlot = 31,
}
