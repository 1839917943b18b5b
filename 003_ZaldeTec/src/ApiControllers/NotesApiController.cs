/*
 * Serves the notes attached to a dashboard under api/v0/dashboard: creating, updating, deleting
 * and reading notes, marking notes as read, and listing users in pages. Every action passes its
 * route and body values to NotesService and turns the returned operation into the HTTP result
 * through ResponseHelper. Write actions attach a localized message, and read actions attach a
 * delegate that maps operation.Result to a response model. Each action catches every exception and
 * returns it as a 400 error carrying the exception message. The controller keeps no state of its
 * own beyond its injected dependencies.
 */
using ZaldeTec.Core.Attributes;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Responses;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Middlewares;
using ZaldeTec.Services;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Note;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace ZaldeTec.ApiControllers
{
	/// <summary>
	/// Every action here needs a Bearer token and also runs through the CheckBlockedTokens filter.
	/// </summary>
	[Authorize(AuthenticationSchemes = "Bearer")]
	[CheckBlockedTokens]
	[Route("api/v0/dashboard")]
	[Consumes("application/json")]
	[Produces("application/json")]
	[Tags("Notes API")]
	[ApiController]
	public sealed class NotesApiController : ControllerBase
	{
		private readonly NotesService _notesService;
		private readonly IMapper _mapper;
		/// <summary>
		/// Only the "Created", "Updated", "Deleted" and "Success" keys are looked up, and each
		/// becomes the message of a successful write.
		/// </summary>
		private readonly IStringLocalizer<Note> _localizer;

		public NotesApiController(
			NotesService notesService,
			IMapper mapper, 
			IStringLocalizer<Note> localizer)
		{
			_notesService = notesService;
			_mapper = mapper;
			_localizer = localizer;
		}

		[HttpPost("{dashboardId}/notes")]
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
		[AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        [TraceEventsCollecting]
        public async Task<IActionResult> Create([FromRoute] int dashboardId, NoteRequest input)
        {
            try
            {
				var note = _mapper.Map<Note>(input);
				// DashboardId is assigned after mapping, so the stored note always carries the
				// route's dashboard, whatever the mapper set.
				note.DashboardId = dashboardId;
				var operation = await _notesService.CreateAsync(note);

                return ResponseHelper.CreateResponse(operation, _localizer["Created"]);
            }
            catch (Exception e)
            {
                // Failures from mapping or the service never surface as 500 here; they become a
                // 400 whose text is e.Message.
                return ResponseHelper.ErrorResponse(e.Message, 400, null);
            }
        }

        [HttpPut("{dashboardId}/notes/{noteId}")]
		[ProducesResponseType(typeof(SuccessResponse), 200)]
		[ProducesResponseType(typeof(ErrorResponse), 400)]
		[ProducesResponseType(typeof(ErrorResponse), 404)]
		[ApiTypeDescription(ApiAccessType.Private)]
		public async Task<IActionResult> Update([FromRoute] int dashboardId, [FromRoute] int noteId, NoteUpdateRequest input)
        {
            try
            {
                // The update request goes to the service unmapped, keyed by the note id from the
                // route.
                var operation = await _notesService.UpdateAsync(noteId, input);

				return ResponseHelper.CreateResponse(operation, _localizer["Updated"]);
			}
            catch (Exception e)
            {
                return ResponseHelper.ErrorResponse(e.Message, 400, null);
            }
        }

		[HttpDelete("{dashboardId}/notes/{noteId}")]
		[ProducesResponseType(typeof(SuccessResponse), 200)]
		[ProducesResponseType(typeof(ErrorResponse), 400)]
		[ProducesResponseType(typeof(ErrorResponse), 404)]
		[ApiTypeDescription(ApiAccessType.Private)]
		public async Task<IActionResult> Delete([FromRoute] int noteId)
		{
			try
			{
				// The service receives only the note id.
				var operation = await _notesService.DeleteAsync(noteId);

				return ResponseHelper.CreateResponse(operation, _localizer["Deleted"]);
			}
			catch (Exception e)
			{
				return ResponseHelper.ErrorResponse(e.Message, 400, null);
			}
		}

		[HttpGet("{dashboardId}/notes/{noteId}")]
		[ProducesResponseType(typeof(NoteResponse), 200)]
		[ProducesResponseType(typeof(ErrorResponse), 400)]
		[AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
		[ApiTypeDescription(ApiAccessType.Private)]
		public async Task<IActionResult> Get([FromRoute] int dashboardId, [FromRoute] int noteId)
        {
            try
            {
				var operation = await _notesService.GetAsync(dashboardId, noteId);

				// The mapping is passed as a delegate, so ResponseHelper decides when to build the
				// NoteResponse from operation.Result.
				return ResponseHelper.CreateResponse(operation, () =>
				{
					return _mapper.Map<NoteResponse>(operation.Result);
				});
			}
            catch (Exception e)
            {
                return ResponseHelper.ErrorResponse(e.Message, 400, null);
            }
        }

		[HttpGet("{dashboardId}/notes")]
		[ProducesResponseType(typeof(IEnumerable<NoteResponse>), 200)]
		[ProducesResponseType(typeof(ErrorResponse), 400)]
		[AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
		[ApiTypeDescription(ApiAccessType.Private)]
		[TraceEventsCollecting]
		public async Task<IActionResult> GetAll([FromRoute] int dashboardId)
		{
			try
			{
				var operation = await _notesService.GetAllAsync(dashboardId);

				return ResponseHelper.CreateResponse(operation, () =>
				{
					// The whole result is mapped to a list of NoteResponse in one call.
					return _mapper.Map<List<NoteResponse>>(operation.Result);
				});
			}
			catch (Exception e) 
            {
				return ResponseHelper.ErrorResponse(e.Message, 400, null);
            }
		}

		[HttpPost("{dashboardId}/notes/read")]
		[ProducesResponseType(typeof(SuccessResponse), 200)]
		[ProducesResponseType(typeof(ErrorResponse), 400)]
		[ApiTypeDescription(ApiAccessType.Private)]
		public async Task<IActionResult> ReadNotes([FromRoute] int dashboardId, List<int> readIds)
		{
			try
			{
				// readIds comes from the JSON body and is passed with the route's dashboard id.
				var operation = await _notesService.ReadNotes(dashboardId, readIds);

				return ResponseHelper.CreateResponse(operation, _localizer["Success"]);
			}
			catch (Exception e)
			{
				return ResponseHelper.ErrorResponse(e.Message, 400, null);
			}
		}

		[HttpGet("{dashboardId}/users")]
		[ProducesResponseType(typeof(ZaldeTec.Core.Query.PagedList<NoteUser>), 200)]
		[ProducesResponseType(typeof(ErrorResponse), 400)]
		[ApiTypeDescription(ApiAccessType.Private)]
		public async Task<IActionResult> GetUsersHaveReadToApp([FromRoute] int dashboardId, string searchText, int page, int pageCount)
        {
            try
            {
				// The paginator carries only the search text, and page and pageCount are not sent
				// to the service.
				var operation = await _notesService.GetUsersHaveReadToAppAsync(dashboardId, new ZaldeTec.ViewModels.Paginator.BasePaginator { SearchText = searchText });

				return ResponseHelper.CreateResponse(operation, () =>
				{
					// The service result is filtered in memory by NoteUser.Name with searchText
					// (the true flag goes to ApplySearchFilter), then cut down to the requested
					// page with page and pageCount.
					var result = operation.Result.AsQueryable()
						.ApplySearchFilter(new ZaldeTec.Core.Query.Filters.SearchTextStruct<NoteUser>
						(
							searchText,
							x => x.Name
						),
						true)
						.ToPagedList(page, pageCount);

					// The paged list is mapped into a single NoteUserResponse, not a list.
					return _mapper.Map<NoteUserResponse>(result);
				});
			}
            catch (Exception e)
            {
				return ResponseHelper.ErrorResponse(e.Message, 400, null);
			}
        }
    }
}
