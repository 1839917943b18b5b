namespace ZaldeTec.Models.Enums
{
    /// <summary>
    /// Explicit values group steps by tens: 1x start, 2x connection, 3x download, 4x counts, 5x
    /// upload, 6x results. The incremental-transfer codes 63 to 68 also sit in the 6x range. New
    /// codes belong in their group's range, and existing numbers should keep their meaning.
    /// </summary>
    public enum ActionTypeDataTransfer
    {
        /// <summary>
        /// Запуск автоматического проекта
        /// </summary>
        StartAutomatic = 10,

        /// <summary>
        /// Запуск ручного проекта
        /// </summary>
        StartManual = 11,

        /// <summary>
        /// Запуск автоматического временного проекта
        /// </summary>
        StartAutomaticTemp = 12,

        /// <summary>
        /// Запуск ручного временного проекта
        /// </summary>
        StartManualTemp = 13,

        /// <summary>
        /// Начало подключения к источнику
        /// </summary>
        ConnectionToSource = 20,

        /// <summary>
        /// Начало подключения к источнику по временному проекту
        /// </summary>
        ConnectionToSourceTemp = 21,

        /// <summary>
        /// Выполнение запроса для выгрузки данных
        /// </summary>
        Download = 30,

        /// <summary>
        /// Импорт данных из файла (не сервисом)
        /// </summary>
        DownloadFromFile = 31,

        /// <summary>
        /// Sits with the other download steps in the 3x range.
        /// </summary>
        DownloadByMask = 32,

        /// <summary>
        /// Кол-во выгруженных записей во временную таблицу
        /// </summary>
        AmountOfRecord = 40,

        /// <summary>
        /// Кол-во выгруженных файлов
        /// </summary>
        AmountOfFiles = 41,

        /// <summary>
        /// Загрузка данных в DWH
        /// </summary>
        StartUploadToDWH = 50,

        /// <summary>
        /// Загрузка данных во временные таблицы DWH
        /// </summary>
        StartUploadToTempDWH = 51,

        /// <summary>
        /// Успех
        /// </summary>
        EndSuccess = 60,

        /// <summary>
        /// Ошибка
        /// </summary>
        EndError = 61,

        /// <summary>
        /// Успех по временному проекту
        /// </summary>
        EndSuccessTemp = 62,

        /// <summary>
        /// Получение максимальных значений из DWH
        /// </summary>
        GetMaxIncrementalValue = 63,

        /// <summary>
        /// Открыт поток для получения записей из источника
        /// </summary>
        OpenedIncrementalSourceStream = 64,

        /// <summary>
        /// Некорректный тип данных для сравнения в подсчета инкремента
        /// </summary>
        InvalidIncrementalFieldType = 65,

        /// <summary>
        /// Инкрементное поле удалено/переименовано в источнике
        /// </summary>
        IncrementalFieldDeleted = 66,

        /// <summary>
        /// Запуск процесса инкрементальной выгрузки
        /// </summary>
        IncrementalTransferStart = 67,

        /// <summary>
        /// Процесс завершен успешно
        /// </summary>
        IncrementalResultInfo = 68
    }
}
