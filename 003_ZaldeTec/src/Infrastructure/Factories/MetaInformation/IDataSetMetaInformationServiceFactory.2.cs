using ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs;
using ZaldeTec.HandlerModels.FlexibleSql;
using ZaldeTec.Models.ETL;
using ZaldeTec.Services.MetaInformation;

namespace ZaldeTec.Infrastructure.Factories.MetaInformation;

/// <summary>
/// Контракт Фабрики, которая создает сервисы предоставления данных из мета информации у ресурса DataSet
/// </summary>
public interface IDataSetMetaInformationServiceFactory
{
    /// <summary>
    /// Метод, создающий сервис для предоставления информации о созданной мета таблице
    /// </summary>
    /// <param name="etlTable">Таблица ресурса DataSet</param>
    /// <returns>Сервис предоставления информации о мета информации</returns>
    /// <exception cref="DataSourceTypeNotSupportedException"></exception>
    IMetaInformationService<DataSetMetaInformationDTO> Create(EtlTable etlTable);
}
