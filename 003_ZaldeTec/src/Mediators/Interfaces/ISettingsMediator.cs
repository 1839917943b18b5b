using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Mediators.Messages;

namespace ZaldeTec.Mediators.Interfaces
{
    /// <summary>
    /// Общается с компонентами системы на предмет изменения некоторых настроек.
    /// Является мостом между SettingProvider'ом и его наблюдателями.
    /// </summary>
    public interface ISettingsMediator
    {
        /// <summary>
        /// The only setting this mediator forwards is token lifetime.
        /// </summary>
        void Notify(TokenLifetimeSettings settings);
    }
}
