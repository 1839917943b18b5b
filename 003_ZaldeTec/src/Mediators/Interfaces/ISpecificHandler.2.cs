using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Interfaces.Common;

namespace ZaldeTec.Mediators.Interfaces;

/// <summary>
/// Общий интерфейс обработчика
/// </summary>
/// <typeparam name="T">Тип сообщения для обработки</typeparam>
public interface ISpecificHandler<T> where T : IMessage
{
    /// <summary>
    /// Выполнение обработки данных
    /// </summary>
    /// <param name="message">Сообщение для обработки</param>
    /// <param name="cToken">Параметр отмены запроса</param>
    /// <returns>Task завершения работы</returns>
    Task HandleSpecificMessageAsync(T message, CancellationToken cToken = default);
}
