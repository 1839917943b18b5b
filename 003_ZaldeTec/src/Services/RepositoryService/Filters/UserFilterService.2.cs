/*
 * Saves, reads and deletes a user's filters for an application, where link rows tie a user and
 * application to dimension filters. The public save and dashboard-delete operations load the
 * dashboard with its application and require Read access on both for the current HTTP user. They
 * then resolve the current user id and query link rows by user and application. Saving runs inside
 * one transaction: it creates everything when no link rows exist, otherwise it matches each
 * applied filter by data set field and either updates or creates it. Deletes and reads pass link
 * rows' filter ids to the dimension filter service.
 */
#region

using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Repositories.Implementation.Filters;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.Services.ServiceModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

#endregion

namespace ZaldeTec.Services.RepositoryService.Filters;

public sealed class UserFilterService : IUserFilterService
{
	/// <summary>
	/// Used only to load a dashboard together with its application and directory.
	/// </summary>
	private readonly ZaldeTecDatabaseContext _dbContext;
	private readonly IUsersService _usersService;
	private readonly IStringLocalizer<SharedResource> _localizerShared;
	private readonly IHttpContextAccessor _httpContextAccessor;
	private readonly IResourceService _resourceService;
	private readonly IUserFiltersRepository _userFiltersRepository;
	private readonly IDimensionFilterService _dimensionFilterService;
	/// <summary>
	/// Used only by the save path, to wrap all creates and updates in one transaction.
	/// </summary>
	private readonly ITransactionManager<ZaldeTecDatabaseContext> _transactionManager;

	public UserFilterService(
		ZaldeTecDatabaseContext dbContext, 
		IResourceService resourceService, 
		IUsersService usersService, 
		IStringLocalizer<SharedResource> localizerShared, 
		IHttpContextAccessor httpContextAccessor, 
		IUserFiltersRepository userFiltersRepository, 
		IDimensionFilterService dimensionFilterService, 
		ITransactionManager<ZaldeTecDatabaseContext> transactionManager)
	{
		_dbContext = dbContext;
		_resourceService = resourceService;
		_usersService = usersService;
		_localizerShared = localizerShared;
		_httpContextAccessor = httpContextAccessor;
		_userFiltersRepository = userFiltersRepository;
		_dimensionFilterService = dimensionFilterService;
		_transactionManager = transactionManager;
	}


	public async Task<IOperationResult> SaveAppliedApplicationUserFiltersAsync(int dashboardId, List<FilterGroupServiceModel> appliedFilters, 
		CancellationToken cToken = default)
	{

		// The Include is what populates dashboard.Application, whose Id the second access check
		// reads.
		Dashboard dashboard = await this._dbContext.Dashboards.Include(d => d.Application).ThenInclude(a => a.Directory)
			.FirstOrDefaultAsync(d => d.Id == dashboardId, cToken);
		if (dashboard == null) {
			return (IOperationResult)OperationResult.NotFound<LocalizedString>(this._localizerShared["DashboardIsNotFound"]);
		}

		// Both the dashboard and its owning application must grant Read; failing either returns
		// AccessDenied before any filter data is touched.
		bool flag1 = await this._resourceService.IsResourceAccessible(this._httpContextAccessor.HttpContext.User,
			ResourceType.Dashboard, dashboard.Id.ToString(), ZaldeTecOperations.Read, cToken: cToken);
		bool flag2 = await this._resourceService.IsResourceAccessible(this._httpContextAccessor.HttpContext.User,
			ResourceType.Application, dashboard.Application.Id.ToString(), ZaldeTecOperations.Read, cToken: cToken);

		if (!flag1 || !flag2) {
			return (IOperationResult)OperationResult.AccessDenied();
		}


		string currentUserId = await this._usersService.GetCurrentUserIdAsync(cToken);

		OperationResult<List<UserFiltersRepositoryModel>> filtersOperationResult = 
			await this._userFiltersRepository.GetAllWhereAsync(new UserFiltersRepositoryFilter() {
				UserId = new PropertyFilter<string>() { Equal = currentUserId },
				ApplicationId = new PropertyFilter<int>() { Equal = dashboard.ApplicationId }

			}, cToken);
		// Only Error is propagated here; any other status falls through to the null-or-empty test
		// inside the transaction.
		if (filtersOperationResult.Status == StatusOperation.Error)
		{
			return (IOperationResult)OperationResult.Error(filtersOperationResult.Exception);
		}

		// Each early return inside this block leaves it before CommitAsync, so the transaction is
		// disposed without being committed.
		await using (IDbContextTransaction trans = await this._transactionManager.BeginTransactionAsync(cToken: cToken)) {
			// With no saved link rows for this user and application, every applied group is
			// created in one call.
			if (filtersOperationResult.Result == null || filtersOperationResult.Result.Count==0) {
				OperationResult createResult = await this.CreateUserFilterAsync(appliedFilters, dashboard.ApplicationId,
					currentUserId, cToken);
				if (createResult.Status == StatusOperation.Error) {
					return (IOperationResult)OperationResult.Error(createResult.Exception);
				
				}
			}
			else {
				// Loads the dimension filters behind the user's existing link rows by matching
				// their FilterIds with ContainsIn.
				OperationResult<List<DimensionFiltersRepositoryModel>> filterResult =
					await this._dimensionFilterService.GetAllWhereAsync(new DimensionFiltersRepositoryModelFilter() {
						FilterId = new PropertyFilter<int>() {
							ContainsIn = filtersOperationResult.Result
								.Select(s => s.FilterId)
								.ToArray()
						}
					}, cToken);
				if (filterResult.Status == StatusOperation.Error) {
					return (IOperationResult)OperationResult.Error(filterResult.Exception);
				}
				// Each applied filter is matched to a saved one by DataSetFieldId alone. For
				// example, saved filters on fields 5 and 7 and applied filters on fields 5 and 9
				// give an update for 5, a create for 9, and leave 7 as it was.
				foreach (var filterGroup in appliedFilters) {
					foreach (var filter in filterGroup.FilterList) {

						// Find returns the first saved filter on that field; only whether one
						// exists matters here, since the update resolves its own target id.
						var filterValue = filterResult.Result.Find(f => f.DataSetFieldId == filter.DimensionFilters.DataSetFieldId);
						if (filterValue == null) {
							// CreateUserFilterAsync takes groups, so the single filter is wrapped
							// in a one-element group list.
							var createResult = await this.CreateUserFilterAsync(
								new List<FilterGroupServiceModel> { new FilterGroupServiceModel(new List<FilterServiceModel> { filter }) }, dashboard.ApplicationId,
								currentUserId, cToken);
							if (createResult.Status == StatusOperation.Error) {
								return (IOperationResult)OperationResult.Error(createResult.Exception);
								
							}
						}
						else {
							var updateResult = await this.UpdateUserFilterAsync(filter, currentUserId, cToken);
							if (updateResult.Status == StatusOperation.Error) {
								return (IOperationResult)OperationResult.Error(updateResult.Exception);
							}

						}
					}
				}
			}

			// This is reached only when every create and update returned a non-Error status.
			await trans.CommitAsync(cToken);

			return (IOperationResult)OperationResult.Success();
		}

	}

	/// <summary>
	/// Removes every dimension filter linked to the current user for the dashboard's application,
	/// after the same lookup and access checks as the save path. It returns on the first failed
	/// delete.
	/// </summary>
	public async Task<IOperationResult> DeleteUserFiltersByDashboardIdAsync(int dashboardId, CancellationToken cToken = default)
	{
		Dashboard dashboard = await this._dbContext.Dashboards.Include(d => d.Application).ThenInclude(a => a.Directory)
			.FirstOrDefaultAsync(d => d.Id == dashboardId, cToken);
		if (dashboard == null)
		{
			return (IOperationResult)OperationResult.NotFound<LocalizedString>(this._localizerShared["DashboardIsNotFound"]);
		}


		bool flag1 = await this._resourceService.IsResourceAccessible(this._httpContextAccessor.HttpContext.User,
			ResourceType.Dashboard, dashboard.Id.ToString(), ZaldeTecOperations.Read, cToken: cToken);
		bool flag2 = await this._resourceService.IsResourceAccessible(this._httpContextAccessor.HttpContext.User,
			ResourceType.Application, dashboard.Application.Id.ToString(), ZaldeTecOperations.Read, cToken: cToken);

		if (!flag1 || !flag2)
		{
			return (IOperationResult)OperationResult.AccessDenied();
		}


		string currentUserId = await this._usersService.GetCurrentUserIdAsync();

		OperationResult<List<UserFiltersRepositoryModel>> filtersOperationResult =
			await this._userFiltersRepository.GetAllWhereAsync(new UserFiltersRepositoryFilter()
			{
				ApplicationId = new PropertyFilter<int>() { Equal = dashboard.ApplicationId },
				UserId = new PropertyFilter<string>() { Equal = currentUserId }

			}, cToken);
		if (filtersOperationResult.Status == StatusOperation.Error)
		{
			return (IOperationResult)OperationResult.Error(filtersOperationResult.Exception);
		}

		// The property pattern also guards against a null Result, so a null or empty list skips
		// straight to Success.
		if (filtersOperationResult.Result is { Count: > 0 })
			foreach (var userFilter in filtersOperationResult.Result)
			{
				OperationResult deleteResult = await this._dimensionFilterService.DeleteFilterAsync(userFilter.FilterId, cToken);
				if (deleteResult.Status == StatusOperation.Error)
				{
					return (IOperationResult)OperationResult.Error(deleteResult.Exception);
				}
			}

		return (IOperationResult)OperationResult.Success();
	}

	/// <summary>
	/// Application-scoped variant: it checks Read on the application only. It deletes each linked
	/// filter through DeleteUserFiltersAsync and returns Success once the loop ends.
	/// </summary>
	public async Task<IOperationResult> DeleteUserFiltersByAppIdAsync(int appId, CancellationToken cToken = default)
	{
		if (!await _resourceService.IsResourceAccessible(_httpContextAccessor.HttpContext.User, ResourceType.Application, appId.ToString(), ZaldeTecOperations.Read))
			return OperationResult.AccessDenied();

		var userId = await _usersService.GetCurrentUserIdAsync();

		var userFilters = await _userFiltersRepository.GetAllWhereAsync(
			new UserFiltersRepositoryFilter { ApplicationId = new PropertyFilter<int> { Equal = appId }, UserId = new PropertyFilter<string>{Equal=userId} }, cToken);

		// A null Result skips the loop and still returns Success.
		if (userFilters.Result != null)
		{
			foreach (var filter in userFilters.Result)
			{
				await DeleteUserFiltersAsync(filter.FilterId, cToken);
			}
		}

		return OperationResult.Success();
	}

	/// <summary>
	/// The cast picks the IWhereFilterRepository overload of GetAllWhereAsync explicitly and passes
	/// the repository's result through unchanged.
	/// </summary>
	public Task<OperationResult<List<UserFiltersRepositoryModel>>> GetAllWhereAsync(UserFiltersRepositoryFilter filter,
		CancellationToken cToken = default)
	{
		return ((IWhereFilterRepository<UserFiltersRepositoryFilter, int, OperationResult<List<UserFiltersRepositoryModel>>>)
			this._userFiltersRepository).GetAllWhereAsync(filter, cToken);
	}

	/// <summary>
	/// Forwards to the repository's IUpdateRepository UpdateAsync through an explicit interface
	/// cast.
	/// </summary>
	public Task<OperationResult<UserFiltersRepositoryModel>> UpdateUserFilter(int id, UserFiltersRepositoryModel entity, 
		CancellationToken cToken = default)
	{
		return ((IUpdateRepository<UserFiltersRepositoryModel, int, OperationResult<UserFiltersRepositoryModel>>)
			this._userFiltersRepository).UpdateAsync(id, entity, cToken);
	}

	public Task<OperationResult> DeleteRangeWhereAsync(
		DimensionFiltersRepositoryModelFilter filter, CancellationToken cToken = default)
	{
		return this._dimensionFilterService.DeleteRangeWhereAsync(filter, cToken);
	}

	/// <summary>
	/// Deletion is by dimension filter id, delegated to the dimension filter service.
	/// </summary>
	public Task<OperationResult> DeleteUserFiltersAsync(int filterId, CancellationToken cToken = default)
	{
		return this._dimensionFilterService.DeleteFilterAsync(filterId, cToken);
	}

	/// <summary>
	/// Performs no access check; it takes the user and application ids as given.
	/// </summary>
	public async Task<OperationResult<List<FilterGroupServiceModel>>> GetUserFilterAsync(string userId, int applicationId,
		CancellationToken cToken = default)
	{
		OperationResult<List<UserFiltersRepositoryModel>> getUserFiltersOperationResult = 
			await this._userFiltersRepository.GetAllWhereAsync(new UserFiltersRepositoryFilter {
				UserId = new PropertyFilter<string>() { Equal = userId } ,
				ApplicationId = new PropertyFilter<int>() { Equal= applicationId}
				
			}, cToken);
		// Error and NotFound from the link lookup are re-wrapped as the group-list result type.
		// Any other status collects the link rows' FilterIds and lets the dimension filter service
		// rebuild the filter groups.
		switch (getUserFiltersOperationResult.Status)
		{
			case StatusOperation.Error:
				return (OperationResult<List<FilterGroupServiceModel>>)OperationResult.Error(getUserFiltersOperationResult.Exception);
			case StatusOperation.NotFound:
				return (OperationResult<List<FilterGroupServiceModel>>)OperationResult.NotFound();
			default:
				OperationResult<List<FilterGroupServiceModel>> operationResult =
					await this._dimensionFilterService.GetFilterAsync(getUserFiltersOperationResult.Result
						.Select(s => s.FilterId).ToArray(), cToken);
				return operationResult;
		}
	}

	/// <summary>
	/// Creates the dimension filters first, then adds one link row per filter across all groups.
	/// For example, two groups holding 2 and 1 filters produce 3 link rows for the same user and
	/// application.
	/// </summary>
	private async Task<OperationResult> CreateUserFilterAsync(List<FilterGroupServiceModel> filters, int applicationId, string userId, CancellationToken cToken)
	{
		OperationResult<List<FilterGroupServiceModel>> filterOpertionResult = await this._dimensionFilterService.CreateFiltersAsync(filters, cToken);
		if (filterOpertionResult.Status == StatusOperation.Error)
		{
			return OperationResult.Error(filterOpertionResult.Exception);
		}

		// Link rows read DimensionFilters.Id from the input models passed to CreateFiltersAsync,
		// not from that call's result.
		foreach (UserFiltersRepositoryModel repositoryModel1 in 
	         from s in filters 
	         from fm in s.FilterList 
	         select new UserFiltersRepositoryModel()
	         {
		         ApplicationId = applicationId,
		         UserId = userId,
		         FilterId = fm.DimensionFilters.Id
	         })
		{
			// Link rows are created one at a time, and the first Error stops the loop.
			OperationResult<UserFiltersRepositoryModel> operationResult = await this._userFiltersRepository.CreateAsync(repositoryModel1, cToken);
			if (operationResult.Status == StatusOperation.Error)
			{
				return OperationResult.Error(operationResult.Exception);
			}
		}

		return OperationResult.Success();
	}

	
	/// <summary>
	/// Finds the user's link rows for the filter's data set field and decides which dimension
	/// filter id to update before delegating the update.
	/// </summary>
	private async Task<OperationResult> UpdateUserFilterAsync(FilterServiceModel filter, string userId, 
		CancellationToken cToken)
	{
		// This lookup is by user and DataSetFieldId and carries no application condition.
		OperationResult<List<UserFiltersRepositoryModel>> userFilterOperationResult = 
			await this._userFiltersRepository.GetAllWhereAsync(new UserFiltersRepositoryFilter() {
				UserId = new PropertyFilter<string>() { 
					Equal = userId
				},
				DataSetFieldId = new PropertyFilter<int>() {
					Equal = filter.DimensionFilters.DataSetFieldId
				}
			}, cToken);
		if (userFilterOperationResult.Status == StatusOperation.Error) {
			return OperationResult.Error(userFilterOperationResult.Exception);
		}

		int requestedFilterId = filter.DimensionFilters.Id;
		// The requested id is kept only if it is nonzero and belongs to one of the user's link
		// rows for this field. Otherwise the update is redirected.
		if (requestedFilterId == 0 || userFilterOperationResult.Result == null ||
			!userFilterOperationResult.Result.Exists(f => f.FilterId == requestedFilterId))
		{
			// With no link row for this user and field there is nothing to update, so NotFound is
			// returned. The save loop treats that as non-Error and continues.
			if (userFilterOperationResult.Result == null || userFilterOperationResult.Result.Count == 0) {
				return OperationResult.NotFound();
			}

			// Overwrites the caller's model in place. For example, a request with Id 0 for field
			// 5, where the user's first link row for field 5 has FilterId 42, updates filter 42.
			filter.DimensionFilters.Id = userFilterOperationResult.Result[0].FilterId;
		}
		
		// The update uses the possibly rewritten DimensionFilters.Id.
		OperationResult updateResult = await this._dimensionFilterService.UpdateFiltersAsync(filter, cToken);


		if (updateResult.Status == StatusOperation.Error)
		{
			return OperationResult.Error(updateResult.Exception);
		}

		return OperationResult.Success();
	}
}
