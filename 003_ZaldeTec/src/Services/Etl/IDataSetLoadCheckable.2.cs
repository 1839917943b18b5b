using ZaldeTec.Models.ETL;
using System.Threading.Tasks;
using System.Threading;

namespace ZaldeTec.Services.Etl;

/// <summary>
/// The result of the caller's own extra checks is passed in as a bool. Both built-in extra checks
/// are off unless asked for.
/// </summary>
public interface IDataSetLoadCheckable
{
    /// <summary>
    /// Проверяет загрузку ЭтлТаблицы
    /// </summary>
    /// <param name="etlTable">ЭтлТаблица для проверки</param>
    /// <param name="optionalChecksResult">Результат от дополнительных проверок</param>
    /// <param name="checkTransformations">Проверять загрузку трансформаций</param>
    /// <param name="checkDataSetQueryChanged">Проверять шаблон запроса</param>
    /// <param name="cToken"></param>
    /// <returns></returns>
    Task<bool> CheckDataSetLoadedAsync(EtlTable etlTable, bool optionalChecksResult,
        bool checkTransformations = false,
        bool checkDataSetQueryChanged = false, CancellationToken cToken = default);
}
