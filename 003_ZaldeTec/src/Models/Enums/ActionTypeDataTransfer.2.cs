namespace ZaldeTec.Models.Enums;

/// <summary>
/// Перечень возможных действий с задачей ETL (Extract, Transform, Load)
/// </summary>
/// <remarks>
/// C 1 до 19 - начало выполнения задачи
/// C 20 до 29 - соединение с источником
/// C 30 до 39 - загрузка данных из источника
/// C 40 до 49 - данные загружены из источника
/// C 50 до 59 - загрузка данных в DWH
/// C 60 до 69 - окончание задачи
/// </remarks>
public enum ActionTypeDataTransfer
{
    #region Начало выполнения задачи

    /// <summary>
    /// Автоматический старт задачи 
    /// </summary>
    StartAutomatic = 10,

    /// <summary>
    /// Старт задачи пользователем
    /// </summary>
    StartManual = 11,

    /// <summary>
    /// Автоматический старт задачи с использованием временной таблицы
    /// временная таблица удаляется после загрузки
    /// </summary>
    StartAutomaticTemp = 12,

    /// <summary>
    /// Старт задачи пользователем с использованием временной таблицы
    /// временная таблица удаляется после загрузки
    /// </summary>
    StartManualTemp = 13,

    #endregion

    #region Соединение с источником

    /// <summary>
    /// Установка соединения с источником
    /// </summary>
    ConnectionToSource = 20,

    /// <summary>
    /// Установка соединения с источником
    /// во временную таблицу
    /// удаляется после загрузки
    /// </summary>
    ConnectionToSourceTemp = 21,

    #endregion Соединение с источником
    
    #region Загрузка данных из источника

    /// <summary>
    /// Загрузка данных из источника
    /// </summary>
    Download = 30,

    /// <summary>
    /// Загрузка данных из файла
    /// </summary>
    DownloadFromFile = 31,
    
    /// <summary>
    /// Загрузка данных из источника по маске
    /// </summary>
    DownloadByMask = 32,
    #endregion Загрузка данных из источника

    #region Данные загружены из источника

    /// <summary>
    /// Получено количество записей
    /// </summary>
    AmountOfRecord = 40,

    /// <summary>
    /// Получено количество файлов
    /// </summary>
    AmountOfFiles = 41,

    #endregion Данные загружены из источника

    #region Загрузка данных в DWH

    /// <summary>
    /// Процесс загрузки данных в хранилище
    /// </summary>
    StartUploadToDWH = 50,
    
    /// <summary>
    /// Процесс загрузки данных во временную таблицу
    /// (окончание процесса удаление таблицы)
    /// </summary>
    StartUploadToTempDWH = 51,

    #endregion Процесс загрузки данных в DWH

    #region Окончание выполения задачи

    /// <summary>
    /// Завершение загрузки без ошибок
    /// </summary>
    EndSuccess = 60,

    /// <summary>
    /// Завершение загрузки с ошибками
    /// </summary>
    EndError = 61,
    
    /// <summary>
    /// Завершение загрузки во временную таблицу без ошибок
    /// </summary>
    EndSuccessTemp = 62,
    
    /// <summary>
    /// Values 63 to 67 cover incremental loading but sit in the 60–69 end-of-task block. Only 68
    /// and 69 are left in this block, so new end steps may need another range.
    /// </summary>
    GetMaxIncrementalValue = 63,
    
    OpenedIncrementalSourceStream = 64,
    
    /// <summary>
    /// The type of the chosen incremental field cannot be used for incremental loading.
    /// </summary>
    InvalidIncrementalFieldType = 65,
    
    /// <summary>
    /// The field chosen for incremental loading no longer exists.
    /// </summary>
    IncrementalFieldDeleted = 66,
    
    /// <summary>
    /// Numbered after the end codes 60 to 62, so sorting by value does not give the order in which
    /// the steps run.
    /// </summary>
    IncrementalTransferStart = 67

    #endregion Окончание выполения задачи
}
