using ZaldeTec.DataHandlers.MetaInformation;
using ZaldeTec.HandlerModels.FlexibleSql;
using ZaldeTec.Models.ETL;
using ZaldeTec.Models.Enums;

namespace ZaldeTec.Infrastructure.Factories.MetaInformation;

/// <summary>
/// Контракт Фабрики, которая создает обработчики информации о мета информации
/// </summary>
public interface IDataBaseMetaInformationHandlerFactory
{
    /// <summary>
    /// Метод, создающий сервис для предоставления информации о созданной мета таблице
    /// </summary>
    /// <param name="etlTable">Пользовательская таблица, для которой необходимо получить данные с метатаблицы.</param>
    /// <param name="metaInformationType">Тип мета информации</param>
    /// <returns>Обработчик информации о мета информации</returns>
    /// <exception cref="DataSourceTypeNotSupportedException"></exception>
    IDataBaseMetaInformationHandler Create(EtlTable etlTable, MetaInformationType metaInformationType);
}
