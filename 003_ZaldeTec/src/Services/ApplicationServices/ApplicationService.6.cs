/*
 * Builds the export view of an application and deletes everything hanging off an application.
 * ExportApplication picks the data source to report from the application's data-set and
 * data-source links. DeleteApplicationResources removes dependents in a fixed order: application
 * filters, user filters, dashboard items, then expressions. It stops at the first error, and
 * earlier deletions stay done.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.Implementation.Exppression;
using ZaldeTec.Repositories.Implementation.Filters;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels;
using ApplicationInfoExportViewModel = ZaldeTec.ViewModels.Application.ApplicationInfoExportViewModel;

namespace ZaldeTec.Services.ApplicationServices;

public sealed partial class ApplicationService : IApplicationService
{
	private async Task<ApplicationInfoExportViewModel> ExportApplication(Application application, ResourceModifierViewModel? accessModifiers, CancellationToken cToken)
	{
		// If any linked data set is not direct, the reported source is the DWH read/write source.
		// Otherwise it is the first data source linked through ApplicationDataSources, and it can
		// be null when no link exists.
		DataSource? dataSource = _db.ApplicationDataSets.Any(ads => ads.ApplicationId == application.Id && !ads.DataSet.IsDirect)
			? await _dwhService.GetDwhReadAndWriteAsync(cToken)
			: await _db.DataSources.FirstOrDefaultAsync(ds => _db.ApplicationDataSources
				.Where(ads => ads.ApplicationId == application.Id)
				.Any(ads => ads.DataSourceId == ds.Id), cToken);
		return new ApplicationInfoExportViewModel
		{
			ApplicationId = application.ExternalId,
			ApplicationOriginalId = application.OriginalExternalId,
			Name = application.Name,
			Description = application.Description,
			DirectoryId = application.DirectoryId,
			Icon = ((application.Icon == null) ? null : Convert.ToBase64String(application.Icon)),
			DatasourceId = dataSource?.Id ?? 0,
			DatasourceName = dataSource?.Name,
			AccessModifiers = accessModifiers
		};
	}

	public async Task<IOperationResult> DeleteApplicationResources(int applicationId, CancellationToken cToken)
	{
		IOperationResult<List<ApplicationFilterRepositoryModel>> applicationFiltersRes = await _applicationFilterService.GetAllWhereAsync(new ApplicationFilterRepositoryFilter
		{
			ApplicationId = new PropertyFilter<int>
			{
				Equal = applicationId
			}
		}, cToken);
		// A status other than Success or Error skips this deletion and moves on to user filters.
		if (applicationFiltersRes.Status == StatusOperation.Success)
		{
			// Deletes by the FilterId values collected from the matched application filters, not
			// by application id.
			IOperationResult operationResult = await _applicationFilterService.DeleteRangeWhereAsync(new DimensionFiltersRepositoryModelFilter
			{
				FilterId = new PropertyFilter<int>
				{
					ContainsIn = (from s in applicationFiltersRes.Result
					select s.FilterId).ToArray()
				}
			}, cToken);
			if (operationResult.Status == StatusOperation.Error)
			{
				return operationResult;
			}
		}
		else if (applicationFiltersRes.Status == StatusOperation.Error)
		{
			return applicationFiltersRes;
		}
		IOperationResult<List<UserFiltersRepositoryModel>> userFiltersRes = await _userFilterService.GetAllWhereAsync(new UserFiltersRepositoryFilter
		{
			ApplicationId = new PropertyFilter<int>
			{
				Equal = applicationId
			}
		}, cToken);
		if (userFiltersRes.Status == StatusOperation.Success)
		{
			// Same pattern as application filters, using the filter ids taken from the user
			// filters found.
			IOperationResult operationResult = await _userFilterService.DeleteRangeWhereAsync(new DimensionFiltersRepositoryModelFilter
			{
				FilterId = new PropertyFilter<int>
				{
					ContainsIn = (from s in userFiltersRes.Result
					select s.FilterId).ToArray()
				}
			}, cToken);
			if (operationResult.Status == StatusOperation.Error)
			{
				return operationResult;
			}
		}
		else if (userFiltersRes.Status == StatusOperation.Error)
		{
			return userFiltersRes;
		}
		IOperationResult<List<DashboardItemModelRepository>> applicationVisualizationsRes = await _dashboardItemRepositoryService.GetAllWhereAsync(new DashboardItemRepositoryFilter
		{
			ApplicationId = new PropertyFilter<int>
			{
				Equal = applicationId
			}
		}, cToken);
		if (applicationVisualizationsRes.Status == StatusOperation.Success)
		{
			List<DashboardItemModelRepository> result = applicationVisualizationsRes.Result;
			// OrderBy on a bool puts false before true, so non-container items go first and
			// containers last. For example, items [container A, chart B] are deleted as B, then A.
			foreach (DashboardItemModelRepository item2 in result.OrderBy((DashboardItemModelRepository p) => p.GraphType == GraphType.container))
			{
				IOperationResult deleteDashboardItemRes = await _dashboardItemRepositoryService.DeleteDashboardItemAsync(item2.Id, cToken);
				if (deleteDashboardItemRes.Status == StatusOperation.Error)
				{
					// Each item is deleted one at a time, so a failure here leaves the items
					// already removed deleted. Only the exception is carried into a new error
					// result.
					return OperationResult.Error(deleteDashboardItemRes.Exception);
				}
			}
		}
		else if (applicationVisualizationsRes.Status == StatusOperation.Error)
		{
			return OperationResult.Error(applicationVisualizationsRes.Exception);
		}
		// Expressions are matched directly by application id and removed after all dashboard
		// items.
		IOperationResult operationResult2 = await _modifyExpressionService.DeleteRangeWhereAsync(new ExpressionRepositoryFilter
		{
			ApplicationId = applicationId
		}, cToken);
		if (operationResult2.Status == StatusOperation.Error)
		{
			return operationResult2;
		}
		// Success is also returned when nothing was found to delete.
		return OperationResult.Success();
	}
}
