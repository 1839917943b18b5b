using System.ComponentModel;

namespace ZaldeTec.Models.Enums.BackgroundProcess;

/// <summary>
/// Статусы фоновых процессов
/// </summary>
/// <remarks>
/// 
/// Недоступные методы:
///     Cancel.
///     Restart.
///     Download.
///     
/// Переходит в статус Awaiting после завершения работы выбранного статуса: 
///     Cancel.
///     Restart.
/// 
/// </remarks>
public enum BackgroundProcessStatus
{
    /// <summary>
    /// Успешное выполнение процесса
    /// </summary>
    [Description("Completed")]
    Succeeded = 1,

    /// <summary>
    /// Процесс выполнен с ошибкой
    /// </summary>
    [Description("Failed")]
    Failed = 2,

    /// <summary>
    /// Задача успешно взята в работу и проходит стадии выполнения
    /// </summary>
    [Description("Processing")]
    Processing = 3,

    /// <summary>
    /// проходит ожидания выбранного времени. Доступны выполнения оперций Restart, Download, Cancel
    /// </summary>
    [Description("Waiting")]
    Scheduled = 4,

    /// <summary>
    /// Доступно для Download, переходит в статус Scheduled после завершения Processing
    /// </summary>
    [Description("Deleted")]
    Deleted = 5,

    /// <summary>
    /// Ожидание перезапуска
    /// </summary>
    [Description("Enqueued")]
    Awaiting = 6,

    /// <summary>
    /// Выполняется во время, когда задача становится ничейной. Крайний случай. Случай информативный по своей сути. В этот момент статуса - НЕ указывает какие-либо виды процесса, просто констатирует статус
    /// </summary>
    [Description("Awol")]
    Absentee = 7,

    /// <summary>
    /// Статус информирует о неизвестном статусе процесса
    /// </summary>
    [Description("Unknown")]
    Unknown = 8,
}
