namespace ZaldeTec.Core.Query.Interfaces
{
    /// <summary>
    /// Реквизиты номера страницы и размера, в постраничном запросе.
    /// </summary>
    public interface IQueryPaging
    {
        /// <summary>
        /// Номер запрашиваемой страницы
        /// </summary>
        int? PageNumber { get; }

        /// <summary>
        /// Размер запрашиваемой страницы
        /// </summary>
        int? PageSize { get; }
    }
}
