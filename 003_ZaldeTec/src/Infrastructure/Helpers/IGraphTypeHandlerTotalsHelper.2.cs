using System.Threading.Tasks;
using ZaldeTec.SerializationTypes;

namespace ZaldeTec.Infrastructure.Helpers;

/// <summary>
/// Интерфейс хелпера итогов для обработчика граф
/// </summary>
public interface IGraphTypeHandlerTotalsHelper
{
    /// <summary>
    /// Возвращает результат выполнения итогов для графа
    /// </summary>
    /// <param name="constructLoggingScopeName">Имя провайдера логгера для конструирования запроса</param>
    /// <param name="executeLoggingScopeName">Имя провайдера логгера для выполнения запроса</param>
    Task<QueryResult> GetTotalsAsync(string constructLoggingScopeName, string executeLoggingScopeName);
}
