/*
 * Each public method here coordinates a request about applications: it calls a lower service, maps
 * that service's status to an operation result, and then hands work on to the next service. The
 * info loader runs three stages in a fixed order: load, then the view access check, then building
 * the response. Each stage is wrapped in its own trace scope. Duplication is gated by an admin
 * page permission. Synchronization export resolves a target user and narrows the filtered
 * application query to what that user may view. It then updates the statuses of the resulting ids
 * and exports them one by one.
 */
using System.DirectoryServices.AccountManagement;
using System.Linq.Expressions;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Mime;
using System.Text.Json;
using ZaldeTec.Audit.Request;
using ZaldeTec.Core.ApplicationConstants;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.NLog.QueryLogs;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.ServicesExceptions;
using ZaldeTec.Core.Utils;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Exceptions;
using ZaldeTec.Database.Models;
using ZaldeTec.Database.Models.DbTransactionPerformer;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Database.Models.Exceptions;
using ZaldeTec.Database.Models.Users;
using ZaldeTec.Database.Models.Utils;
using ZaldeTec.Database.Models.Utils.Queries;
using ZaldeTec.Database.Models.Utils.Queries.EntityFrameworkQuery;
using ZaldeTec.Database.Models.Utils.Queries.PaginationQuery;
using ZaldeTec.Database.Models.Utils.Queries.SortingQuery;
using ZaldeTec.Database.Queries;
using ZaldeTec.DTOs;
using ZaldeTec.DTOs.ApplicationDTOs;
using ZaldeTec.DTOs.ApplicationProductionTimeFundDTOs;
using ZaldeTec.DTOs.DirectoriesDTOs;
using ZaldeTec.DTOs.ExportsDTOs;
using ZaldeTec.DTOs.ExportsDTOs.DataExportDTOs;
using ZaldeTec.Formulas.Scripts.Pribelix.FormulaScripts;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Application.Map;
using ZaldeTec.ViewModels.ApplicationProductionTimeFund;
using ZaldeTec.ViewModels.ApplicationProductionTimeFundPeriod;
using ZaldeTec.ViewModels.ApplicationProductionTimeFundPeriod.DistributionPeriods;
using ZaldeTec.ViewModels.BaseDirectory;
using ZaldeTec.ViewModels.Chart;
using ZaldeTec.ViewModels.Chart.Builder;
using ZaldeTec.ViewModels.Chart.Graph;
using ZaldeTec.ViewModels.Chart.Options;
using ZaldeTec.ViewModels.DefaultDirectoryElementPairs;
using ZaldeTec.ViewModels.DynamicTable;
using ZaldeTec.ViewModels.FinancialSourceWorkPlansFilter;
using ZaldeTec.ViewModels.FormulaSignature;
using ZaldeTec.ViewModels.FundsParametersImport;
using ZaldeTec.ViewModels.Hub;
using ZaldeTec.ViewModels.Hub.Message;
using ZaldeTec.ViewModels.OrganizationWorkCompanyPlan;
using ZaldeTec.ViewModels.OrganizationWorkFundingMainParams;
using ZaldeTec.ViewModels.OrganizationWorkMaxLimitsList;
using ZaldeTec.ViewModels.OrganizationWorkMinLimitsList;
using ZaldeTec.ViewModels.OrganizationWorkPlan;
using ZaldeTec.ViewModels.Parameter;
using ZaldeTec.ViewModels.ParametersSearch;
using ZaldeTec.ViewModels.ResourceSource.Values;
using ZaldeTec.ViewModels.SignatureFormula;
using ZaldeTec.ViewModels.SignatureFormulaValue;

#pragma warning disable CA1416 // Этот вызовелается только на серверной стороне под виндовс

namespace ZaldeTec.Services.ApplicationServices;

using ZaldeTec.ViewModels.SignatureFormulaValue.Build;

/// <summary>
/// Сервис, руководящий процессом создания заявки
/// </summary>
public sealed partial class ApplicationManagerService
{
    #region Загрузка информации о заявке

    /// <summary>
    /// Возвращает информацию о заявке.
    /// </summary>
    /// <param name="id">Выбранная заявка</param>
    /// <param name="userId">Идентификатор пользователя</param>
    public async Task<IOperationResult<ApplicationInfoExportViewModel?>> LoadApplicationInfoViewModelAsync(
        Guid id,
        string userId,
        CancellationToken cToken)
    {
        // Declared outside the tracing scope so the loaded result stays usable after the scope is
        // disposed.
        IOperationResult<Application> loadResult;

        using (_ = _traceEventsLogger.DeriveTraceEventsLogScope("Load application"))
        {
            loadResult = await _applicationService.GetApplicationByIdAsync(id, cToken);
        }

        // Only Success and NotFound are expected here; any other status, including AccessDenied
        // from the loader, ends in an exception rather than a result.
        switch (loadResult.Status)
        {
            case StatusOperation.Success:
                break;
            case StatusOperation.NotFound:
                return OperationResult.NotFound<ApplicationInfoExportViewModel?>();
            default:
                throw new ArgumentOutOfRangeException();
        }

        var application = loadResult.Result;

        // The check uses the entity's integer Id, not the Guid the caller passed in. Returning
        // inside the using block still disposes the trace scope.
        using (_ = _traceEventsLogger.DeriveTraceEventsLogScope("Check application access"))
        {
            var hasAccess = await _accessCheckerFacade
                .CheckAsync<Application, int>(application.Id, AllowOperationType.View, cToken);

            if (hasAccess is false)
                return OperationResult.AccessDenied<ApplicationInfoExportViewModel>();
        }

        // This runs only after the access check passes, so a denied user never triggers the
        // resource modifier lookup.
        var resourceModifierViewModel =
            await GetResourceModifierWithTracingAsync(userId, application, cToken);

        using (_ = _traceEventsLogger.DeriveTraceEventsLogScope("Create application response"))
        {
            // The built view model goes back wrapped as Success. The nullable result type is
            // filled only on this path.
            var viewModel = await _applicationService
                .CreateApplicationInfoViewModelAsync(application, resourceModifierViewModel, cToken);

            return OperationResult.Success(viewModel);
        }
    }

    #endregion

    #region Загрузка списка заявок

    /// <summary>
    /// Возвращает список заявок
    /// </summary>
    /// <param name="request">Запрос на выборку заявок</param>
    /// <param name="userId">Идентификатор пользователя</param>
    public async Task<IOperationResult<List<ApplicationDto>>> GetApplicationsByDirectoryAsync(
        int directoryId,
        string userId,
        DirectoryApplicationsRequest request)
    {
        var directoryLoadResult = await _directoriesService.GetDirectoryByIdAsync(directoryId);

        // Unlike the info loader, this maps AccessDenied from the directory lookup into a result.
        // Statuses other than the three listed throw.
        switch (directoryLoadResult.Status)
        {
            case StatusOperation.Success:
                break;
            case StatusOperation.NotFound:
                return OperationResult.NotFound<List<ApplicationDto>>();
            case StatusOperation.AccessDenied:
                return OperationResult.AccessDenied<List<ApplicationDto>>();
            default:
                throw new ArgumentOutOfRangeException();
        }

        var storageHierarchyDto = directoryLoadResult.Result;

        // The directory DTO only gates the call. Whatever status the application service returns
        // is passed straight back to the caller.
        var result = await _applicationService.GetApplicationsByDirectoryIdAsync(userId, storageHierarchyDto, request);
        return result;
    }

    #endregion

    #region Дублирование заявки

    /// <summary>
    /// Дублирует заявку
    /// </summary>
    /// <param name="model">Параметры дублирования заявки</param>
    /// <param name="adminUserId">Идентификатор дублирующего администратора</param>
    public async Task<IOperationResult<DuplicateApplicationOptionsDTO?>> DuplicateApplicationAsync(
        AdminDuplicatingApplicationViewModel model,
        string adminUserId,
        CancellationToken cToken)
    {
        // The permission is tied to the duplication admin page and the Edit operation. A non-admin
        // or a read-only admin stops here.
        var allowed = await _adminAccessService.IsMethodAccessible(AdminPageType.Duplication, AllowOperationType.Edit,
            adminUserId, default);

        if (allowed is false)
            return OperationResult.AccessDenied<DuplicateApplicationOptionsDTO>();

        // The options builder's result is returned unchanged, so its status and payload reach the
        // caller as they are.
        var result = await GetDuplicateApplicationOptionsAsync(model, adminUserId, true, cToken);

        return result;
    }

    #endregion

    #region Синхронизация с сервером

    /// <summary>
    /// Синхронизация выгрузка данных о заявках по целевому пользователю
    /// </summary>
    /// <param name="dto">Фильтр выгрузки</param>
    /// <param name="environmentDto">Параметры окружения для выгрузки данных</param>
    /// <param name="userId">Id целевого пользователя</param>
    public async Task<IOperationResult<IEnumerable<ExportedApplicationDataDto>?>> ExportApplicationDataToSynchronization(
        ApplicationsDataExportOptionsDto dto,
        ExportEnvironmentDto environmentDto, string userId, CancellationToken cToken)
    {
        var targetUserResult = await _usersService.GetUserByHashAsync(userId, cToken);

        // Here a failed user lookup throws instead of returning NotFound or AccessDenied. Callers
        // must treat an unknown hash as an exception.
        if (targetUserResult.Status is not StatusOperation.Success)
            throw new InvalidOperationException();

        var targetUser = targetUserResult.Result;

        List<ExportedApplicationDataDto> resultExportDto = new List<ExportedApplicationDataDto>();

        var filteredApplicationsResult =
            await _applicationService.FilterApplicationByCustomParametersDbAsync(dto);

        // The result is used without checking its status, so this path assumes the filter always
        // yields a query.
        var filteredApplications = filteredApplicationsResult.Result;

        // This lookup runs on the query before the access narrowing below. Its keys therefore
        // cover every application the filter matched, including those the user may not view.
        Dictionary<int, Guid> draftApplicationStoragesSystemsIds =
            await _applicationService.GetDraftApplicationStoragesSystemIdsAsync(filteredApplications);

        // The returned ResultQuery replaces the working query. From here on, only applications
        // visible to the target user's scope id remain.
        var accessOption = await _filterOptionAccessPolicy.AddAccessibleUserScopeIdsAsync(filteredApplications,
            AllowOperationType.View, targetUser.ClientUserScopeId);

        filteredApplications = accessOption.ResultQuery;

        // ToListAsync executes the narrowed query once. The status updates and the loop below then
        // work on this fixed list of ids.
        var exportedApplicationIds = await filteredApplications.Select(e => e.ApplicationStatus).Select(e => e.Id)
            .ToListAsync(cToken);

        // Statuses for the whole list are updated in one call before any single export starts.
        await _applicationService
            .UpdateApplicationStatusesOnImportToSynchronizationAsync(exportedApplicationIds, environmentDto.StatusType);

        foreach (var draftApplicationId in exportedApplicationIds)
        {
            // Cancellation is checked between items and throws. The entries already collected are
            // discarded, not returned.
            if (cToken.IsCancellationRequested)
                throw new OperationCanceledException();

            // Each id is cast to int and used to index the dictionary built earlier. An id without
            // a key there makes the indexer throw KeyNotFoundException.
            var exportApplicationResult =
                await _applicationService.ExportApplicationDataToSynchronization((int)draftApplicationId,
                    draftApplicationStoragesSystemsIds[(int)draftApplicationId], environmentDto, cToken);

            // Non-success exports are skipped without error. For example, five ids with two failed
            // exports yield a list of three DTOs.
            if (exportApplicationResult.Status is StatusOperation.Success)
                resultExportDto.Add(exportApplicationResult.Result);
        }

        // The method reports Success even when the list is empty or some exports were skipped.
        return OperationResult.Success<IEnumerable<ExportedApplicationDataDto>>(resultExportDto);
    }

    #endregion
}
