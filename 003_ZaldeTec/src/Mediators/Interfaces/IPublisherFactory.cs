using ZaldeTec.Core.Interfaces.Common;

namespace ZaldeTec.Mediators.Interfaces;

/// <summary>
/// Callers get a fresh publisher per call instead of sharing one.
/// </summary>
public interface IPublisherFactory
{
    /// <summary>
    /// Создает новый экземпляр Publisher для текущего scope.
    /// </summary>
    /// <returns>Новый IPublisher.</returns>
    IPublisher CreatePublisher();
}
