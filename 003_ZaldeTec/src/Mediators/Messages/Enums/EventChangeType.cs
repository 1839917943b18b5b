namespace ZaldeTec.Mediators.Messages.Enums
{
    /// <summary>
    /// Вид изменений
    /// </summary>
    public enum EventChangeType : byte
    {
        /// <summary>
        /// Добавление
        /// </summary>
        Added = 1,

        /// <summary>
        /// Обновление
        /// </summary>
        Updated = 2,

        /// <summary>
        /// Удаление
        /// </summary>
        Removed = 3
    }
}
