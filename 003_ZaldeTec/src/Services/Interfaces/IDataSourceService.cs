/*
 * Declares data source queries and creation. It gives paged lists of data source view models for a
 * page request, a list limited to those modifiable for a given data set, source types by access,
 * the data warehouse data source, sourceables, admin relation info, a folder path and a lookup by
 * application id.
 */
using System.Security.Claims;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Database.Entities;
using ZaldeTec.DTOs.DatasourceDTOs;
using ZaldeTec.SerializationTypes;
using ZaldeTec.ViewModels.DataSource;
using ZaldeTec.ViewModels.Etl.Sourceable;

namespace ZaldeTec.Services.Interfaces;

public interface IDataSourceService
{
    Task<IOperationResult<PagedList<DataSourceViewModel>>> GetAllDataSourceAsync(
        DataSourcePageRequest input,
        CancellationToken cToken = default);
    
    Task<IOperationResult<int>> CreateDataSourceAsync(CreateDataSourceRequest dataSourceParameters, ClaimsPrincipal user);

    /// <summary>
    /// Takes the same page request as GetAllDataSourceAsync, plus a data set id.
    /// </summary>
    Task<IOperationResult<PagedList<DataSourceViewModel>>> GetModifiableDataSourceAsync(
        DataSourcePageRequest input, int dataSetId,
        CancellationToken cToken = default);

    Task<IOperationResult<IEnumerable<DataSourceTypeViewModel>>> GetDataSourceTypesByAccessAsync();

    /// <summary>
    /// Returns the entity itself, not an operation result.
    /// </summary>
    Task<DataSource> GetDwhAsync(CancellationToken cToken = default);

    Task<PagedList<SourceableViewModel>> GetSourceablesAsync(
        SourceablePageRequest request,
        CancellationToken cToken = default);

    Task<IOperationResult<AdminDataSourceRelatedDto>> GetAdminDataSourceRelatedAsync(int dataSourceId);

    Task<IOperationResult<PagedList<DataSourceViewModel>>> GetPaginatedDataSourcesAsync(
        DataSourcePageRequest input,
        CancellationToken cToken = default);
    
    Task<IOperationResult<FolderPathWrapper>> GetFolderPathAsync(int dataSourceId, CancellationToken cToken = default);

    Task<DataSource> GetDataSourceByApplicationIdAsync(int applicationId, CancellationToken cToken = default);
}
