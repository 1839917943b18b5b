/*
 * Two service methods gate changes to an application. Each loads or resolves the target first,
 * then runs access checks (and, for admins, id validation) inside nested trace scopes, and only
 * after every check passes hands persistence to the application repository service. Each refusal
 * writes a warning security audit record and returns a typed result (NotFound, AccessDenied or
 * Error) instead of throwing. Exceptions raised along the way are caught, recorded with an error
 * audit call and returned as OperationResult.Error.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Database.Entities;
using ZaldeTec.Services.Access;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.Services.Access.Checkers.Base;

namespace ZaldeTec.Services.ApplicationServices;

[CurrentDbServiceCollection]
public sealed partial class ApplicationManagerService(
    IApplicationRepositoryService applicationService,
    IAuditService auditService,
    DbApplicationV2 db,
    AccessCheckerFacade accessCheckerFacade,
    IUserContext userContext,
    ITraceEventsLogger<ApplicationManagerService> traceEventsLogger)
    : CurrentDatabaseServicesCollection(userContext, traceEventsLogger)
{
	/// <summary>
	/// Returns the repository's save result on success. The isAdmin flag adds a check that every id
	/// named in applicationParameters exists before anything is saved.
	/// </summary>
	public async Task<IOperationResult> LoadApplicationRelatedData(ApplicationRelatedDataViewModel applicationParameters, string userId, bool isAdmin, CancellationToken cToken)
	{
		IOperationResult res;
		try
		{
			Application? application;
			using (_traceEventsLogger.DeriveTraceEventsLogScope("Load application related data state"))
			{
				// The eager includes load the directory and the linked data sets in the same
				// query, because the access checks below read application.Directory and
				// application.ApplicationDataSets.
				application = await _db.Applications
					.Include(a => a.Directory)
					.Include(a => a.ApplicationDataSources)
					.ThenInclude(ads => ads.DataSource)
					.ThenInclude(ds => ds.DataSets)
					.Include(application => application.ApplicationDataSets)
					.ThenInclude(applicationDataSet => applicationDataSet.DataSet)
					.FirstOrDefaultAsync(a => a.ExternalId == applicationParameters.ApplicationId, cToken);

				// A missing application is reported before any access check, so its audit record
				// carries no name or resource id.
				if (application is null)
				{
					await _auditService.AddSecurityAuditRecordAsync(
						SecurityLoggableAction.Emptying,
						Core.Enums.ImportanceLevel.Warn,
						"application",
						null!,
						null!,
						null,
						"Failed",
						$"Application is not found",
						userId: null,
						username: null!,
						displayName: null!,
						CancellationToken.None);
					// The null payload cast to the view model type gives the generic result
					// factory a type to build on.
					return OperationResult.NotFound((ApplicationInfoExportViewModel)default!);
				}
			}

			using (_traceEventsLogger.DeriveTraceEventsLogScope("Check related data update access"))
			{
				// The caller must be able to reach the application's directory as a personal
				// directory. Failing this stops the flow before any id validation or data-set
				// check.
				if (!await _accessCheckerFacade.WithUser(userId).IsDirectoryAccessibleAsPersonal(application.Directory))
				{
					await _auditService.AddSecurityAuditRecordAsync(
						SecurityLoggableAction.Emptying,
						Core.Enums.ImportanceLevel.Warn,
						"application",
						name: application.Name,
						resourceId: application.Id.ToString(),
						details: null,
						result: "Failed",
						comment: "AccessDenied",
						userId: null,
						username: null!,
						displayName: null!,
						CancellationToken.None);
					return OperationResult.AccessDenied((ApplicationInfoExportViewModel)default!);
				}

				// Id validation runs only for admins. Non-admin calls go straight to the data-set
				// permission check.
				if (isAdmin)
				{
					var isDataSourceExists = await _db.DataSources.AnyAsync(d => d.Id == applicationParameters.DatasourceId, cToken);

					// The query counts the table rows whose ids are in the array and compares that
					// count with the array length. For [3, 7, 9] where only 3 and 9 exist, 2 ≠ 3,
					// so validation fails. A repeated id such as [3, 3] also fails, because the
					// row with id 3 is counted once.
					var isDataSourcesExists = await _db.DataSources.CountAsync(x => applicationParameters.DataSources.Contains(x.Id), cToken) == applicationParameters.DataSources.Length;
					var isDataSetsExists = await _db.DataSets.CountAsync(d => applicationParameters.DataSets.Contains(d.Id), cToken) == applicationParameters.DataSets.Length;
				
					if (!isDataSourceExists || !isDataSourcesExists || !isDataSetsExists)
					{
						await _auditService.AddSecurityAuditRecordAsync(
							SecurityLoggableAction.Emptying,
							Core.Enums.ImportanceLevel.Warn,
							"application",
							name: application.Name,
							resourceId: application.Id.ToString(),
							details: null,
							result: "Failed",
							comment: "The data is invalid",
							userId: null,
							username: null!,
							displayName: null!,
							cancellationToken: CancellationToken.None);
						// Ids that do not exist produce an Error result carrying an
						// ArgumentException, not AccessDenied.
						return OperationResult.Error(new ArgumentException("The data is invalid"));
					}
				}

				// Перевіряємо дозвіл на всі екстракти
				if (application.ApplicationDataSets is not null)
				{
					// These are the ids of data sets already linked to the loaded application, not
					// the ids in applicationParameters. Read permission is required on every one
					// of them.
					var esList = application.ApplicationDataSets.Select(ds => ds.DataSetId);

					if (!await _accessCheckerFacade.CheckAllAccessResourcesAsync<Database.Entities.DataSet, int>(esList, Database.Models.Enums.AllowOperationType.Read))
					{
						await _auditService.AddSecurityAuditRecordAsync(
							SecurityLoggableAction.Emptying,
							Core.Enums.ImportanceLevel.Warn,
							"application",
							name: application.Name,
							resourceId: application.Id.ToString(),
							details: null,
							result: "Failed",
							comment: "AccessDenied",
							userId: null,
							username: null!,
							displayName: null!,
							cancellationToken: CancellationToken.None);
						return OperationResult.AccessDenied((ApplicationInfoExportViewModel)default!);
					}
				}
			}

			// This is reached only when no check above returned early. It is given
			// CancellationToken.None, so cancelling cToken does not stop the save once it starts.
			res = await _applicationService.SaveApplicationRelatedDataAsync(
				application: application!,
				applicationParameters: applicationParameters,
				CancellationToken.None);
		}
		catch (Exception err)
		{
			// An exception from loading, checking or saving is recorded only with its message,
			// without naming the application.
			await _auditService.AddSecurityAuditRecordErrorAsync(
				SecurityLoggableAction.Emptying,
				"application",
				null!,
				null!,
				null,
				err.Message,
				userId: null,
				username: null!,
				displayName: null!);
			res = OperationResult.Error(err);
		}

		return res;
	}

	public async Task<IOperationResult<Application>> SaveApplicationAsync(
		ApplicationViewModel applicationViewModel,
		Guid applicationId,
		string userId,
		CancellationToken cToken = default)
	{
		IOperationResult<Application> res;
		try
		{
			using (_traceEventsLogger.DeriveTraceEventsLogScope("Save application state"))
			{
				// A null directory means it was not found or is not modifiable by the caller. Both
				// cases are reported as AccessDenied.
				var directory = await accessCheckerFacade.GetModifiableDirectoryAsync(applicationViewModel.DirectoryId);

				if (directory is null)
				{
					await _auditService.AddSecurityAuditRecordAsync(
						SecurityLoggableAction.Saving,
						Core.Enums.ImportanceLevel.Warn,
						"application",
						name: applicationViewModel.Name ?? "",
						resourceId: applicationId.ToString(),
						details: new List<ChangedParameterRecord>()
						{
							new ChangedParameterRecord()
							{
								// The audit detail stores the requested directory id as both the
								// old and the new value.
								Name = "Directory (ID)",
								Old = applicationViewModel.DirectoryId.ToString(),
								New = applicationViewModel.DirectoryId.ToString(),
							}
						},
						result: "Failed",
						comment: "Application not found or access denied",
						userId: null,
						username: null!,
						displayName: null!,
						cancellationToken: CancellationToken.None);
					return OperationResult.AccessDenied((Application)default!);
				}

				using (_traceEventsLogger.DeriveTraceEventsLogScope("Check save access"))
				{
					// The personal-directory check runs only after the directory has resolved as
					// modifiable, so both checks must pass.
					if (!await _accessCheckerFacade.WithUser(userId).IsDirectoryAccessibleAsPersonal(directory))
					{
						await _auditService.AddSecurityAuditRecordAsync(
							SecurityLoggableAction.Saving,
							Core.Enums.ImportanceLevel.Warn,
							"application",
							name: applicationViewModel.Name ?? "",
							resourceId: applicationId.ToString(),
							details: new List<ChangedParameterRecord>()
							{
								new ChangedParameterRecord()
								{
									Name = "Directory (ID)",
									Old = applicationViewModel.DirectoryId.ToString(),
									New = applicationViewModel.DirectoryId.ToString(),
								}
							},
							result: "Failed",
							comment: "AccessDenied",
							userId: null,
							username: null!,
							displayName: null!,
							cancellationToken: CancellationToken.None);
						return OperationResult.AccessDenied((Application)default!);
					}
				}

				// Unlike LoadApplicationRelatedData, the save here receives the caller's cToken.
				res = await applicationService.SaveApplicationAsync(
					applicationViewModel,
					applicationId,
					userId,
					cToken);
			}
		}
		catch (Exception err)
		{
			// This error audit includes the view model name and the application id, so the failed
			// save can be traced to its target.
			await _auditService.AddSecurityAuditRecordErrorAsync(
				SecurityLoggableAction.Saving,
				"application",
				name: applicationViewModel.Name,
				resourceId: applicationId.ToString(),
				details: null,
				error: err.Message);
			res = OperationResult.Error(err);
		}

		return res;
	}
}
