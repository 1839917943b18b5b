using ZaldeTec.Core.Operations;
using ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs;
using ZaldeTec.ViewModels;

namespace ZaldeTec.Services.Interfaces.Etl;

/// <summary>
/// Сервис для работы с метаинформацией.
/// </summary>
public interface IMetaInfoService
{
    /// <summary>
    /// Метод, получает из БД данные ETL для DataSet (i).
    /// DTO расчитано для возникновения null-исключения => ошибки логики, кодирования
    /// </summary>
    Task<IOperationResult<DataSetMetaInformationDTO>> GetDataSetMetaInformationAsync(int dataSetId, Guid appId, CancellationToken cToken = default);

    /// <summary>
    /// Метод, получает из БД данные ETL для DataSet-ов привязанных к приложению.
    /// DTO расчитано для возникновения null-исключения => ошибки логики, кодирования
    /// </summary>
    Task<IOperationResult<ApplicationDataSetsMetaInformationViewModel>> GetApplicationDataSetsMetaInformation(Guid appId, CancellationToken cToken = default);
}
