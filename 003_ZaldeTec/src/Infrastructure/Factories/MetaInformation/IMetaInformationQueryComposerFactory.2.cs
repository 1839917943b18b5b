using ZaldeTec.Models.Enums;
using ZaldeTec.QueryComposers.MetaInformation;

namespace ZaldeTec.Infrastructure.Factories.MetaInformation;

/// <summary>
/// Фабрика, которая создает композер запросов по мета информации
/// </summary>
public interface IMetaInformationQueryComposerFactory
{
    /// <summary>
    /// Метод, создающий композер запросов по мета информации
    /// </summary>
    /// <param name="metaInformationType">Тип мета информации</param>
    /// <returns>Композер запросов мета информации</returns>
    IMetaInformationQueryComposer Create(MetaInformationType metaInformationType);
}
