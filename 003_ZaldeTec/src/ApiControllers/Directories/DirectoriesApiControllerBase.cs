/*
 * Implements the shared directory endpoints: each method calls DirectoriesService, passing the
 * current User where the service takes it, and turns the returned StatusOperation into a
 * JsonResult with a localized message and HTTP status code. Read methods wrap the load and the
 * AutoMapper conversion from DirectoryDTO to DirectoryExportViewModel in trace scopes. Change and
 * delete write an audit record for every handled outcome before responding. Derived controllers
 * call these methods and test the JsonResult Value type, so the payload types returned here
 * (DirectoryExportViewModel, SuccessWithDataResponse, SuccessResponse) are part of their contract.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.Responses;
using ZaldeTec.DTOs.DirectoriesDTOs;
using ZaldeTec.Exceptions.Concrete.Directory;
using ZaldeTec.Services;
using ZaldeTec.ViewModels.Directory;

namespace ZaldeTec.ApiControllers.Directories
{
	/// <summary>
	/// The localizers and auditService are primary-constructor parameters used directly. The trace
	/// logger is optional and defaults to null when a subclass omits it.
	/// </summary>
	public abstract class DirectoriesApiControllerBase(
		DirectoriesService directoriesService,
		IMapper mapper,
		IStringLocalizer<DirectoriesApiController> localizer,
		IStringLocalizer<SharedResource> localizerShared,
		IAuditService auditService,
		ITraceEventsLogger<TraceEventsLog>? traceEventsLogger = null
	)
		: ControllerBase
	{
		protected readonly DirectoriesService DirectoriesService = directoriesService;
		protected readonly IMapper Mapper = mapper;
		protected readonly ITraceEventsLogger<TraceEventsLog>? TraceEventsLogger = traceEventsLogger;

		/// <summary>
		/// Only operationDirectories.Result is used. The mapped sequence is returned as the
		/// JsonResult Value with no explicit status code.
		/// </summary>
		public async Task<IActionResult> GetDirectories()
		{
			IOperationResult<IEnumerable<DirectoryDTO>> operationDirectories;

			using (TraceEventsLogger.DeriveTraceEventsLogScope("Load directories"))
			{
				operationDirectories = await DirectoriesService.GetDirectoriesAsync(User);
			}

			using (TraceEventsLogger.DeriveTraceEventsLogScope("Map directories response"))
			{
				return new JsonResult(
					Mapper.Map<IEnumerable<DirectoryDTO>, IEnumerable<DirectoryExportViewModel>>(operationDirectories.Result));
			}
		}

		/// <summary>
		/// On success the JsonResult has no StatusCode set and its Value is a
		/// DirectoryExportViewModel. A derived controller checks both of these before reshaping the
		/// response.
		/// </summary>
		public async Task<IActionResult> GetDirectoryData([FromRoute] int id)
		{
			IOperationResult<DirectoryDTO> operationDirectory;

			using (TraceEventsLogger.DeriveTraceEventsLogScope("Load directory"))
			{
				operationDirectory = await DirectoriesService.GetDirectoryByIdAsync(id);
			}

            // Success returns here, so the switch below only sees failure statuses.
            if (operationDirectory.Status == StatusOperation.Success)
            {
                using (TraceEventsLogger.DeriveTraceEventsLogScope("Map directory response"))
                {
                    return new JsonResult(Mapper.Map<DirectoryExportViewModel>(operationDirectory.Result));
                }
            }

            // NotFound maps to 404 and AccessDenied to 403, both with a ForbiddenResponse<string>
            // body. Any other status, including Exception, throws ArgumentOutOfRangeException.
            switch (operationDirectory.Status)
            {
                case StatusOperation.NotFound:
                    return new JsonResult(new ForbiddenResponse<string>(localizer["DirectoryIsNotFound"].ToString()))
                    {
                        StatusCode = 404
                    };
                case StatusOperation.AccessDenied:
                    return new JsonResult(new ForbiddenResponse<string>(localizerShared["AccessDenied"].ToString()))
                    {
                        StatusCode = 403
                    };
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

		/// <summary>
		/// Protected, so a subclass decides the route and verb. Name and Description come from the
		/// view model, and the last service argument is fixed to false. Every handled branch logs
		/// an Update audit record before returning.
		/// </summary>
		protected async Task<IActionResult> ChangeDirectory(
			[FromBody] DirectoryViewModel directory,
			[FromRoute] int id
		)
		{
			var packet = await DirectoriesService.UpdateDirectoryAsync(
				User,
				id,
				directory.Name,
				directory.Description,
				false
			);

            switch (packet.Status)
            {
				// The audit name and id come from the updated directory. The response has no
				// explicit status code and wraps the mapped view model under the "Directory"
				// label.
				case StatusOperation.Success:
					await auditService.AddEventAuditRecordAsync(
						LoggableAction.Update,
						"directory",
						packet.Result.Name,
						packet.Result.Id,
						"Success",
						"Directory was edited"
					);

					return new JsonResult(new SuccessWithDataResponse<DirectoryExportViewModel>(
						localizer["DirectoryWasEditedSuccessfully"].ToString(),
						"Directory",
						Mapper.Map<DirectoryExportViewModel>(packet.Result)
					));
				// Only PersonalDirectoriesAreForbiddenForModificationException is handled; it is
				// audited using the directory carried by the exception and answered with a 403
				// ErrorResponse. Any other exception type throws NotImplementedException.
				case StatusOperation.Exception:
					if (packet.Exception is PersonalDirectoriesAreForbiddenForModificationException personalDirectoriesAreForbiddenForModificationException)
					{
						await auditService.AddEventAuditRecordAsync(
							LoggableAction.Update,
							"directory",
							personalDirectoriesAreForbiddenForModificationException.Directory.Name,
							personalDirectoriesAreForbiddenForModificationException.Directory.Id,
							"Failed",
							"Personal directories are forbidden for modification"
						);
						return new JsonResult(new ErrorResponse(localizer["PersonalDirectoriesAreForbiddenForModification"].ToString()))
						{
							StatusCode = 403
						};
					}

					throw new NotImplementedException("Not all possible errors in the answer of the operation are described in the condition.");
                // The audit uses the requested name and the route id here, not packet.Result.
                case StatusOperation.NotFound:
                    await auditService.AddEventAuditRecordAsync(
                        LoggableAction.Update,
                        "directory",
                        directory.Name,
                        id,
                        "Failed",
                        "Directory is not found"
                    );
                    return new JsonResult(new ErrorResponse(localizer["DirectoryIsNotFound"].ToString()))
                    {
                        StatusCode = 404
                    };
                // The audit name and id are read from packet.Result.
                case StatusOperation.AccessDenied:
                    await auditService.AddEventAuditRecordAsync(
                        LoggableAction.Update,
                        "directory",
                        packet.Result.Name,
                        packet.Result.Id,
                        "Failed",
                        "AccessDenied"
                    );
                    return new JsonResult(new ForbiddenResponse<string>(localizerShared["AccessDenied"].ToString()))
                    {
                        StatusCode = 403
                    };
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

		/// <summary>
		/// Returns JsonResult rather than IActionResult, so callers can read Value and StatusCode
		/// without a type test. Its branches mirror ChangeDirectory but log LoggableAction.Delete.
		/// </summary>
		public async Task<JsonResult> DeleteDirectory(
			[FromRoute] int id
		)
		{
			var packet = await DirectoriesService.DeleteDirectoryAsync(User, id, false);

			switch (packet.Status)
			{
				// Unlike the change success path, this branch sets status 200 explicitly, and a
				// subclass copies it.
				case StatusOperation.Success:
					await auditService.AddEventAuditRecordAsync(
						LoggableAction.Delete,
						"directory",
						packet.Result.Name,
						id,
						"Success",
						"Directory was deleted"
					);
					return new JsonResult(
						new SuccessResponse(localizer["DirectoryWasDeletedSuccessfully"].ToString()))
					{
						StatusCode = 200
					};
				// The same personal-directory rule applies here, but the 403 body is a
				// ForbiddenResponse<string> rather than an ErrorResponse.
				case StatusOperation.Exception:
					if (packet.Exception is PersonalDirectoriesAreForbiddenForModificationException personalDirectoriesAreForbiddenForModificationException)
					{
						await auditService.AddEventAuditRecordAsync(
							LoggableAction.Delete,
							"directory",
							personalDirectoriesAreForbiddenForModificationException.Directory.Name,
							personalDirectoriesAreForbiddenForModificationException.Directory.Id,
							"Failed",
							"Personal directories are forbidden for modification");
						return new JsonResult(
							new ForbiddenResponse<string>(localizer["PersonalDirectoriesAreForbiddenForModification"].ToString()))
						{
							StatusCode = 403
						};
					}

					throw new NotImplementedException("Not all possible errors in the answer of the operation are described in the condition.");
				// Only the id is known here, so the audit record gets a null name.
				case StatusOperation.NotFound:
					await auditService.AddEventAuditRecordAsync(
						LoggableAction.Delete,
						"directory",
						null,
						id,
						"Failed",
						"Directory is not found");
					return new JsonResult(new ForbiddenResponse<string>(localizer["DirectoryIsNotFound"].ToString()))
					{
						StatusCode = 404
					};
				case StatusOperation.AccessDenied:
                    await auditService.AddEventAuditRecordAsync(
                        LoggableAction.Delete,
                        "directory",
                        packet.Result.Name,
                        packet.Result.Id,
                        "Failed",
                        "AccessDenied"
                    );
                    return new JsonResult(new ForbiddenResponse<string>(localizerShared["AccessDenied"].ToString()))
                    {
                        StatusCode = 403
                    };
				// Any status not listed above throws.
				default:
					throw new ArgumentOutOfRangeException();
			}
		}
	}
}
