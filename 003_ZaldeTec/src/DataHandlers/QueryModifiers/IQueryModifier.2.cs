using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.DataHandlers.QueryModifiers;

/// <summary>
/// Класс модификации запроса для разных СУБД.
/// </summary>
public interface IQueryModifier
{
    /// <summary>
    /// Изменяет запрос таким образом, чтобы во всех колонках не было NaN, Infinite, NegativeInfinity значений
    /// </summary>
    /// <param name="query">Запрос, который необходимо модифицировать</param>
    /// <param name="cToken">Токен отмены</param>
    /// <returns>Измененный запрос со STL значениями на любом типе колонок</returns>
    Task<string> ModifyQueryColumnsToStorableDoubleValuesAsync(string query, CancellationToken cToken = default);
}
