/*
 * Declares the application contract: creating, updating, duplicating, moving and deleting
 * applications; reading them by id, by directory, as a tree or as a page; building export data;
 * and importing exported packages, with a preview step first. Most members return
 * IOperationResult, so callers get success or failure together with any value instead of a bare
 * object. Applications are addressed by an int id in some members and a Guid in others, and some
 * lookups have overloads for both.
 */
#nullable enable
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.DTOs.ApplicationDTOs;
using ZaldeTec.DTOs.DataSetDTOs;
using ZaldeTec.DTOs.DirectoriesDTOs;
using ZaldeTec.DTOs.ExportsDTOs.DataExportDTOs;
using ZaldeTec.Models;
using ZaldeTec.Models.IdentityModel;
using ZaldeTec.Services.Services.DashboardServices;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Application.AdminPageViewModels;
using ZaldeTec.ViewModels.DataSet;
using System.Security.Claims;
using static ZaldeTec.ViewModels.Application.ApplicationImportViewModels;

namespace ZaldeTec.Services.Interfaces;

public interface IApplicationService
{
    /// <summary>
    /// The only synchronous member. It takes the whole view model and returns the icon bytes inside
    /// an operation result.
    /// </summary>
    IOperationResult<byte[]> CheckFileIcon(ApplicationViewModel applicationModel);
    /// <summary>
    /// Takes both a userId and a separate createdBy string.
    /// </summary>
    Task<IOperationResult<Application>> CreateApplicationAsync(ApplicationViewModel applicationModel, string userId, string createdBy);
    Task<IOperationResult<Application>> UpdateApplicationAsync(string userId, Guid applicationId, ApplicationViewModel applicationViewModel);
    /// <summary>
    /// Takes the caller's ClaimsPrincipal alongside the directory DTO and the request.
    /// </summary>
    Task<IOperationResult<List<ApplicationDto>>> GetApplicationsByDirectoryIdAsync(ClaimsPrincipal user, DirectoryDTO directoryDto,
        DirectoryApplicationsRequest request);
    Task<IEnumerable<ZaldeTec.Models.Directory>> GetApplicationsTreeAsync(ClaimsPrincipal user);
    /// <summary>
    /// This overload and the next cover the int id and the Guid id of an application. Both take a
    /// cancellation token that defaults to default.
    /// </summary>
    Task<IOperationResult<Application>> GetApplicationByIdAsync(int applicationId, CancellationToken cToken = default);
    Task<IOperationResult<Application>> GetApplicationByIdAsync(Guid applicationId, CancellationToken cToken = default);
    Task<IOperationResult> DeleteApplicationAsync(Guid applicationId, CancellationToken cToken = default);
    Task<ApplicationInfoExportViewModel> CreateApplicationInfoViewModelAsync(Application application, ResourceModifierViewModel accessModifiers, CancellationToken cToken = default);
    Task<IOperationResult> SaveApplicationRelatedDataAsync(Application sourceApplication, ApplicationRelatedDataViewModel applicationParameters, CancellationToken cToken = default);
    /// <summary>
    /// isAdminApi is supplied by the caller together with the user id.
    /// </summary>
    Task<IOperationResult<Application>> DuplicateApplicationAsync(DuplicatingApplicationViewModel model, string userId, bool isAdminApi, CancellationToken cToken = default);
    Task<IOperationResult<IEnumerable<ZaldeTec.Models.Visualization>>> GetVisualizationsByApplicationIdAsync(Guid applicationId, CancellationToken cancellationToken = default);
    /// <summary>
    /// This overload takes an array of Guids and returns a tuple of the export view model and a
    /// list of strings. The next overload takes one Guid and an optional user and environment, both
    /// defaulting to null.
    /// </summary>
    Task<IOperationResult<(ApplicationsExportViewModel, List<string>)>> GetApplicationsExportDataAsync(Guid[] appIds, bool needDataSourceExport, bool needSecurityRulesExport);
    Task<IOperationResult<ExportedApplicationDataDto>> GetApplicationsExportDataAsync(Guid applicationId, bool needDataSourceExport, bool needSecurityRulesExport, ZaldeTecUser? user = null, DTOs.ExportsDTOs.ExportEnvironmentDto? environmentDto = null);
    /// <summary>
    /// Takes a list of application ids, a separate list of directory ids, and the
    /// overrideApplication and needPublish flags.
    /// </summary>
    Task<IOperationResult<List<Application>>> MoveApplicationsAsync(string userId, List<Guid> applicationIds, List<int> directoryIds, bool overrideApplication, bool needPublish, CancellationToken cToken = default);
    Task<IOperationResult<Application>> UpdateApplicationInfoAsync(Guid applicationId, string newName, string newDescription, string modifierUserId);
    /// <summary>
    /// Takes an IList of Guids and returns a result with no value.
    /// </summary>
    Task<IOperationResult> BulkDeleteApplicationsAsync(IList<Guid> applicationIds, CancellationToken cToken = default);
    Task<IOperationResult<PagedList<AdminPageApplicationDto>>> GetPagedAllApplicationsAsync(ApplicationPageRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// ownerId and fileName are nullable. The needDataSourceExport and exportSecurityRules flags
    /// are passed with the already-parsed export view model.
    /// </summary>
    Task<IOperationResult> ImportApplicationsAsync(string? ownerId, List<AppImportInfo> applications, ApplicationsExportViewModel applicationsExportView, bool needDataSourceExport, bool exportSecurityRules, string? fileName, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<DataSet>> GetDataSetsByApplicationAsync(int appId);

    /// <summary>
    /// Both ImportPreviewAsync and ImportApplicationAsync take an ApplicationsExportViewModel. The
    /// preview requires a cancellation token, while the import gives it a default.
    /// </summary>
    Task<IOperationResult<ApplicationImportPreviewResponseModel>> ImportPreviewAsync(string fileName,
        ApplicationsExportViewModel zipFile, CancellationToken cToken);

    Task<IOperationResult> ImportApplicationAsync(ApplicationImportRequestModel importModel,
        ApplicationsExportViewModel applicationsExportView, CancellationToken cToken = default);
    /// <summary>
    /// Takes an int data set id and returns a preview response model.
    /// </summary>
    Task<IOperationResult<DataSetPreviewResponseModel>> GetDataSetImportPreviewAsync(int dataSetId, CancellationToken cToken = default);
}
