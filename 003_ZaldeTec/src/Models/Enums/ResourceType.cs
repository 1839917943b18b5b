namespace ZaldeTec.Models.Enums;

/// <summary>
/// Типы ресурсов
/// </summary>
public enum ResourceType 
{   
    /// <summary>
    /// Папка
    /// </summary>
    Directory = 1,

    /// <summary>
    /// Приложение
    /// </summary>
    Application = 2,

    /// <summary>
    /// Панель управлениия
    /// </summary>
    Dashboard = 3,

    /// <summary>
    /// Источник
    /// </summary>
    DataSource = 4,

    /// <summary>
    ///  Источник(набор) данных
    /// </summary>
    DataSet = 5,

    /// <summary>
    /// Пользователь
    /// </summary>
    User = 6,

    /// <summary>
    /// Лицензиия
    /// </summary>
    License = 7,

    /// <summary>
    /// Модель
    /// </summary>
    Model = 8,

    /// <summary>
    /// Поле DataSet-а
    /// </summary>
    DataSetField = 9,

    /// <summary>
    /// Элемент Панели Управления
    /// </summary>
    DashboardItem = 10,

    /// <summary>
    /// Тема
    /// </summary>
    Theme = 11,

    /// <summary>
    ///Визуализация элемента управления данными
    /// </summary>
    Visualization = 12
}
