namespace ZaldeTec.Mediators.Messages.Enums
{
    /// <summary>
    /// Уровень сообщения
    /// </summary>
    public enum DataSetLoadingEventStage : byte
    {
        /// <summary>
        /// Процедура загрузки набора данных начата
        /// </summary>
        Started = 1,

        /// <summary>
        /// Данные загружены во временную таблицу
        /// </summary>
        LoadedInTemp = 2,

        /// <summary>
        /// Процедура загрузки набора успешно завершена
        /// </summary>
        Completed = 3,

        /// <summary>
        /// Процедура загрузки набора завершена с ошибкой
        /// </summary>
        Error = 4
    }
}
