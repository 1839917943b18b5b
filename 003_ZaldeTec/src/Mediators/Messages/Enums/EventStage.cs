namespace ZaldeTec.Mediators.Messages.Enums
{
    /// <summary>
    /// Уровень сообщения
    /// </summary>
    public enum EventStage : byte
    {
        /// <summary>
        /// Процесс начат
        /// </summary>
        Started = 1,

        /// <summary>
        /// Процесс выполнен до определённой точки
        /// </summary>
        Fixed = 2,

        /// <summary>
        /// Процесс успешно завершен
        /// </summary>
        Completed = 3,

        /// <summary>
        /// Процесс завершен с ошибкой
        /// </summary>
        Error = 4,
    }
}
