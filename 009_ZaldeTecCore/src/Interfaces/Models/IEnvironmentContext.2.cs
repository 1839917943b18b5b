namespace ZaldeTec.Core.Interfaces.Models
{
    /// <summary>
    /// Контекст информации о запросе.
    /// </summary>
    public interface IEnvironmentContext
    {
        /// <summary>
        /// Наименование схемы, указанное клиентом.
        /// </summary>
        string Scheme { get; }

        /// <summary>
        /// Наименование хоста, указанное клиентом, включая порт при его наличии.
        /// </summary>
        string Host { get; }
    }
}
