using ZaldeTec.Core.SerializationTypes;

namespace ZaldeTec.Mediators.Interfaces;

/// <summary>
/// Контракт общего медиатора, работающего с основными общими настройками
/// </summary>
public interface ISettingsMediator
{
    /// <summary>
    /// Synchronous: returns void, unlike the other mediators, which return Task.
    /// </summary>
    void Notify(TokenLifetimeSettings settings);
}
