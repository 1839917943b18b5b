/*
 * Declares paged listing of data sources, creating one from a view model, and listing the types
 * the current user may create. It also covers fetching the DWH data source, paging sourceables,
 * and reading admin-related data and a folder path for one data source.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.DTOs.DatasourceDTOs;
using ZaldeTec.Models;
using ZaldeTec.ViewModels.DataSource;
using ZaldeTec.ViewModels.Etl.Sourceable;
using System.Security.Claims;
using SourceablePageRequest = ZaldeTec.ViewModels.Etl.Sourceable.SourceablePageRequest;

namespace ZaldeTec.Services.Interfaces;

public interface IDataSourceService
{
    Task<IOperationResult<PagedList<DataSourceViewModel>>> GetAllDataSourceAsync(DataSourcePageRequest input, CancellationToken cToken = default);
    /// <summary>
    /// Takes the caller as a ClaimsPrincipal, returns an int, and has no cancellation token.
    /// </summary>
    Task<IOperationResult<int>> CreateDataSourceAsync(CreateOrChangeDataSourceViewModel dataSourceParameters, ClaimsPrincipal user);
    /// <summary>
    /// Uses the same page request as GetAllDataSourceAsync, plus a dataSetId.
    /// </summary>
    Task<IOperationResult<PagedList<DataSourceViewModel>>> GetModifiableDataSourceAsync(DataSourcePageRequest input, int dataSetId, CancellationToken cToken = default);

    /// <summary>
    /// Получает список типов источников данных, доступных к созданию текущим пользователем
    /// </summary>
    Task<IOperationResult<IEnumerable<DataSourceTypeViewModel>>> GetDataSourceTypesByAccessAsync();
    Task<DataSource> GetDwhAsync(CancellationToken cToken = default);
    /// <summary>
    /// Returns the PagedList directly rather than inside an operation result. SourceablePageRequest
    /// resolves through the alias to the ETL sourceable type.
    /// </summary>
    public Task<PagedList<SourceableViewModel>> GetSourceablesAsync(SourceablePageRequest request, CancellationToken cToken = default);
    /// <summary>
    /// Has no cancellation token, unlike the paged queries around it.
    /// </summary>
    Task<IOperationResult<AdminDataSourceRelatedDto>> GetAdminDataSourceRelatedAsync(int dataSourceId);
    Task<IOperationResult<PagedList<DataSourceViewModel>>> GetPaginatedDataSourcesAsync(DataSourcePageRequest input, CancellationToken cToken = default);
    Task<IOperationResult<FolderPathWrapper>> GetFolderPathAsync(int dataSourceId, CancellationToken cToken = default);
}
