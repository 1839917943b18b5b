/*
 * Handles two kinds of application update. Each one finds the application inside the directory
 * named by the view model, checks access, and then hands the write to _applicationService.
 * UpdateApplicationAsync wraps each step in a trace scope and writes a "Failed" audit record for
 * every rejection. UpdateApplicationInformationAsync checks whether the user may update on the
 * applications admin page, and it writes no audit or trace records. Both return NotFound when the
 * directory or the application is missing, and AccessDenied when the check fails.
 */
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.ApplicationServices;
using ZaldeTec.Services.Interfaces.Users;
using ZaldeTec.ViewModels.Application;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ZaldeTec.Services.ApplicationServices
{
	/// <summary>
	/// Manage applications service.
	/// Contains all actions related to the management of applications.
	/// </summary>
	public sealed partial class ApplicationManagerService
	{
		/// <summary>
		/// Updates the specified application.
		/// </summary>
		/// <param name="applicationId">The application identifier to be updated.</param>
		/// <param name="applicationViewModel">The application model containing new values.</param>
		/// <param name="userId">The identifier of the current user.</param>
		/// <inheritdoc cref="IApplicationService.UpdateApplicationAsync(string, Guid, ApplicationViewModel)"/>
		public async Task<IOperationResult<Application>> UpdateApplicationAsync(Guid applicationId, ApplicationViewModel applicationViewModel, string userId)
		{
			// This outer scope lasts until the method returns, so the nested scopes below fall
			// inside it.
			using var _ = _traceEventsLogger.DeriveTraceEventsLogScope("ApplicationManagerService.UpdateApplicationAsync");
			ZaldeTec.Database.Entities.Directory? targetDirectory;
			using (_traceEventsLogger.DeriveTraceEventsLogScope("Load target directory and application"))
			{
				// Including Applications lets the application lookup below run in memory on the
				// loaded directory. SingleOrDefaultAsync throws if more than one directory has
				// this Id.
				targetDirectory = await _db.Directories
					.Include(d => d.Applications)
					.SingleOrDefaultAsync(a => a.Id == applicationViewModel.DirectoryId);
			}
			if (targetDirectory is null)
			{
				// No entity has been loaded at this point, so the audit record uses the name from
				// the view model.
				await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "application", applicationViewModel.Name, applicationId, "Failed", "Directory is not found");
				return OperationResult.NotFound<Application>();
			}
			// The application must belong to the target directory, so an ExternalId that lives
			// under a different directory still returns NotFound. SingleOrDefault throws if the
			// directory holds two applications with the same ExternalId.
			var application = targetDirectory.Applications.SingleOrDefault(a => a.ExternalId == applicationId);
			if (application is null)
			{
				await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "application", applicationViewModel.Name, applicationId, "Failed", "Application is not found");
				return OperationResult.NotFound<Application>();
			}
			bool isAccessGranted;
			using (_traceEventsLogger.DeriveTraceEventsLogScope("Check application update access"))
			{
				// Access is checked against the loaded entity itself rather than against the
				// caller's page permissions.
				isAccessGranted = await _accessCheckerFacade.CheckAsync<Application, int>(AllowOperationType.Update, application);
			}
			if (!isAccessGranted)
			{
				// From here on the audit record uses the stored application name instead of the
				// name submitted in the view model.
				await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "application", application.Name, applicationId, "Failed", "AccessDenied");
				return OperationResult.AccessDenied<Application>();
			}
			using (_traceEventsLogger.DeriveTraceEventsLogScope("Persist application update"))
			{
				// The return is awaited inside the using block, so the scope is disposed only
				// after the update completes.
				return await _applicationService.UpdateApplicationAsync(userId, applicationId, applicationViewModel);
			}
		}
		/// <summary>
		/// Updates the basic information of the application.
		/// </summary>
		/// <param name="applicationId">The application identifier.</param>
		/// <param name="applicationViewModel">The application model containing new values.</param>
		/// <inheritdoc cref="IApplicationService.UpdateApplicationAsync(string, Guid, ApplicationViewModel)"/>
		public async Task<IOperationResult<Application>> UpdateApplicationInformationAsync(Guid applicationId, ApplicationViewModel applicationViewModel, string userId)
		{
			var targetDirectory = await _db.Directories
				.Include(d => d.Applications)
				.SingleOrDefaultAsync(a => a.Id == applicationViewModel.DirectoryId, cancellationToken: default);
			if (targetDirectory is null)
			{
				return OperationResult.NotFound<Application>();
			}
			// FirstOrDefault is used here, so duplicate ExternalIds pick the first match instead
			// of throwing as the lookup in UpdateApplicationAsync does.
			var currentApp = targetDirectory.Applications.FirstOrDefault(a => a.ExternalId == applicationId);
			if (currentApp is null)
			{
				return OperationResult.NotFound<Application>();
			}
			// This is a per-user permission on the applications admin page, not a check on this
			// particular application.
			var IsAccessIApplicationGranted = await _adminAccessService.IsMethodAccessible(AdminPageType.Applications, AllowOperationType.Update, userId);
			if (!IsAccessIApplicationGranted)
			{
				return OperationResult.AccessDenied<Application>();
			}
			// Only the name and description are passed on, so other view model fields, including
			// DirectoryId, are not written by this path.
			var operationResult = await _applicationService.UpdateApplicationInfoAsync(applicationId, applicationViewModel.Name, applicationViewModel.Description, userId);
			return operationResult;
		}
	}
}
