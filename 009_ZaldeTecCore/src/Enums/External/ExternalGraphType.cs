namespace ZaldeTec.Core.Enums.External
{
    /// <summary>
    /// Unspecified = 0 is the value of any unset field. Value 27 is not assigned; it falls between
    /// funnel at 26 and treemap at 28. The note on the opening brace treats these numbers as ids,
    /// so giving 27 or any used number to a new type would change what already stored numbers mean.
    /// Enum.ToString returns the lower-case and camel-case names exactly, so renaming a member also
    /// changes its text form.
    /// </summary>
    public enum ExternalGraphType
    {//id в app_dbo
        /// <summary>
        /// Пустой тип
        /// </summary>
        Unspecified= 0,
        /// <summary>
        /// Линейный график
        /// </summary>
        line = 1, 
        /// <summary>
        /// График с областями
        /// </summary>
        area = 2,
        /// <summary>
        /// Столбчатый график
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
        /// KPI
        /// </summary>
        kpi = 8,
        /// <summary>
        /// Свойства ручки для управления значениями
        /// </summary>
        gauge = 9,
        bubble = 10,
        /// <summary>
        /// Элементы управления
        /// </summary>
        filter = 11,
        /// <summary>
        /// Изображение
        /// </summary>
        image = 12,
        combo = 13,
        /// <summary>
        /// Исторический график
        /// </summary>
        waterfall = 14,
        /// <summary>
        /// Код на языке JavaScript
        /// </summary>
        js = 15,
        /// <summary>
        /// Карта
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
        /// Граф
        /// </summary>
        process_graph = 19,
        /// <summary>
        /// Географическая тепловая карта
        /// </summary>
        geoheatmap = 20,
        /// <summary>
        /// Географическая карта
        /// </summary>
        geomap = 21,
        /// <summary>
        /// Потоковый график
        /// </summary>
        sankey = 22,
        /// <summary>
        /// Таблица с кодом Javascript
        /// </summary>
        jsTable = 23,
        /// <summary>
        /// Лепестковый график
        /// </summary>
        radar = 24,
        /// <summary>
        /// Текст
        /// </summary>
        text= 25,
        /// <summary>
        /// Воронка
        /// </summary>
        funnel = 26,
        /// <summary>
        /// Дендрограмма
        /// </summary>
        treemap = 28,
        /// <summary>
        /// Упраляющая
        /// </summary>
        variableControl = 29,
        /// <summary>
        /// Тепловая карта
        /// </summary>
        heatmap = 30,
        /// <summary>
        /// Боксплот
        /// </summary>
        boxPlot = 31,
    }
}
