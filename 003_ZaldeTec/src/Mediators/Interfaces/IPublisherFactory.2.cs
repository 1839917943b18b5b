using ZaldeTec.Core.Interfaces.Common;

namespace ZaldeTec.Mediators.Interfaces;

/// <summary>
/// Фабрика паблишера
/// </summary>
public interface IPublisherFactory
{
    /// <summary>
    ///  Создать паблишера
    /// </summary>
    /// <returns>Реализация конкретного паблишера</returns>
    IPublisher CreatePublisher();
}
