using System;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Operations;
using ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs;
using ZaldeTec.ViewModels;

namespace ZaldeTec.Services.Interfaces.Etl
{
    /// <summary>
    /// Both members identify the application by its Guid, not an int id; dataSetId stays an int.
    /// </summary>
    public interface IMetaInfoService
    {
        /// <summary>
        /// Получение метаинформации об одном наборе данных в приложении.
        /// </summary>
        Task<IOperationResult<DataSetMetaInformationDTO>> GetDataSetMetaInformationAsync(int dataSetId, Guid appId, CancellationToken cToken = default);
        
        /// <summary>
        /// Получение метаинформации о наборах данных в приложении.
        /// </summary>
        Task<IOperationResult<ApplicationDataSetsMetaInformationViewModel>> GetApplicationDataSetsMetaInformation(Guid appId, CancellationToken cToken = default);
    }
}
