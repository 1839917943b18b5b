/*
 * Serves paged, filtered listings of four audit logs (general, security, event and API-call
 * records) to bearer-token callers, plus a catalogue of security action types. Every action first
 * asks the access service for read permission on the Logs admin page and answers 403 with a
 * localized message when it is refused, before touching the database. The listing actions share
 * one pipeline: newest-first by ActionTime, then the request's search, filter and ordering, then
 * paging and AutoMapper projection. Security records get a second pass that parses stored
 * parameter changes and masks password values before they leave the server.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Responses;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Resources;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Services;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Audit;

namespace ZaldeTec.ApiControllers
{
	/// <summary>
	/// With the route template "api/v0/[action]", each ActionName becomes the URL segment, so
	/// GetAuditRecords answers at api/v0/audit-records.
	/// </summary>
	[Authorize(AuthenticationSchemes="Bearer")]
	[CheckBlockedTokens]
	[Route("api/v0/[action]")]
	[Produces("application/json")]
	[Consumes("application/json")]
	[Tags("Audit API")]
	[ApiController]
	public sealed class AuditApiController : ControllerBase
	{
		private readonly ZaldeTecDatabaseContext _db;

		private readonly IStringLocalizer<SharedResource> _localizerShared;

		private readonly IAdminAccessRelationshipsService _accessService;

		private readonly IMapper _mapper;

		private readonly UsersService _usersService;

		public AuditApiController(ZaldeTecDatabaseContext db, IMapper mapper, IStringLocalizer<SharedResource> localizerShared, IAdminAccessRelationshipsService accessService, UsersService usersService)
		{
			_db = db;
			_mapper = mapper;
			_localizerShared = localizerShared;
			_accessService = accessService;
			_usersService = usersService;
		}

		[HttpPost]
		[ActionName("audit-records")]
		[ApiTypeDescription(ApiAccessType.Private)]
		[ProducesResponseType(typeof(PagedList<AuditRecord>), 200)]
		[ProducesResponseType(typeof(ErrorResponse), 403)]
		public async Task<IActionResult> GetAuditRecords([FromBody] AuditRecordPageRequest request)
		{
			// The permission check runs before any query, so a refused caller never causes a
			// database round trip.
			if (!(await _accessService.IsMethodAccessible(AdminPageType.Logs, AllowOperationType.Read)))
			{
				return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), 403);
			}
			// The descending ActionTime sort is applied first, so it is the starting order before
			// the request's own search, filter and ordering are layered on. Paging runs in the
			// database, and only the requested page is mapped to view models.
			PagedList<AuditViewModel> result = (await _db.AuditRecords.OrderByDescending((AuditRecord x) => x.ActionTime).ApplySearchFilter(request).ApplyFilter(request)
				.ApplyOrdering(request)
				.ToPagedListAsync(request)).Map<AuditRecord, AuditViewModel>(_mapper);
			return Ok(result);
		}

		[HttpPost]
		[ActionName("security-audit-records")]
		[ApiTypeDescription(ApiAccessType.Private)]
		[ProducesResponseType(typeof(PagedList<SecurityAuditViewModel>), 200)]
		[ProducesResponseType(typeof(ErrorResponse), 403)]
		public async Task<IActionResult> GetSecurityAuditRecords([FromBody] SecurityAuditRecordPageRequest request)
		{
			if (!(await _accessService.IsMethodAccessible(AdminPageType.Logs, AllowOperationType.Read)))
			{
				return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), 403);
			}
			// Same pipeline as the general audit records, followed by a second Map pass through
			// MapParameters that fills and masks the parsed parameter lists on the already
			// projected page.
			PagedList<SecurityAuditViewModel> result = (await _db.SecurityAuditRecords.OrderByDescending((SecurityAuditRecord o) => o.ActionTime).ApplySearchFilter(request).ApplyFilter(request)
				.ApplyOrdering(request)
				.ToPagedListAsync(request)).Map<SecurityAuditRecord, SecurityAuditViewModel>(_mapper)
				.Map<SecurityAuditViewModel>(MapParameters);
			return Ok(result);
		}

		[HttpGet]
		[ActionName("security-audit-records/types")]
		[ApiTypeDescription(ApiAccessType.Private)]
		[ProducesResponseType(typeof(IList<SecurityAuditRecordType>), 200)]
		[ProducesResponseType(typeof(ErrorResponse), 403)]
		public async Task<IActionResult> GetSecurityAuditRecordTypes()
		{
			if (!(await _accessService.IsMethodAccessible(AdminPageType.Logs, AllowOperationType.Read)))
			{
				return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), 403);
			}
			// The type list is built once per process by the Lazy below and served from memory on
			// every later call.
			return Ok(_cachedSecurityAuditRecordTypes.Value);
		}

		/// <summary>
		/// Lazy&lt;T&gt; in its default mode runs the factory once even under concurrent first
		/// requests. It reflects over the public static fields of the SecurityLoggableAction enum,
		/// which are its members, to produce one id/description pair per member.
		/// </summary>
		private static readonly Lazy<List<SecurityAuditRecordType>> _cachedSecurityAuditRecordTypes = new Lazy<List<SecurityAuditRecordType>>(delegate
		{
			List<SecurityAuditRecordType> list = new List<SecurityAuditRecordType>();
			foreach (FieldInfo item in typeof(SecurityLoggableAction).GetFields(BindingFlags.Static | BindingFlags.Public))
			{
				DescriptionAttribute customAttribute = item.GetCustomAttribute<DescriptionAttribute>(false);
				List<SecurityAuditRecordType> list2 = list;
				// GetRawConstantValue returns the boxed underlying value, so this cast works only
				// while the enum's underlying type is int.
				int id = (int)item.GetRawConstantValue();
				string description = customAttribute?.Description;
				// A member without a Description attribute is listed under its own field name.
				if (description == null)
				{
					description = item.Name;
				}
				list2.Add(new SecurityAuditRecordType(id, description));
			}
			return list;
		});

		private static IEnumerable<SecurityAuditViewModel> MapParameters(IEnumerable<SecurityAuditViewModel> data)
		{
			// Only records whose ActionId equals 33 are parsed. All other records keep whatever
			// Parameters the mapper produced. Items are changed in place, and the same sequence is
			// returned.
			foreach (SecurityAuditViewModel item in data.Where((SecurityAuditViewModel x) => x.ActionId == 33))
			{
				// A null or empty ParametersString yields null Parameters, which skips masking.
				// Otherwise the text is read as a JSON array of ChangedParameterRecord.
				item.Parameters = (string.IsNullOrEmpty(item.ParametersString) ? null : JsonSerializer.Deserialize<List<ChangedParameterRecord>>(item.ParametersString));
				if (item.Parameters == null)
				{
					continue;
				}
				foreach (ChangedParameterRecord parameter in item.Parameters)
				{
					SecureParameter(parameter);
				}
			}
			return data;
		}

		private static void SecureParameter(ChangedParameterRecord parameter)
		{
			// For connection-string settings, only the password value is replaced. For example,
			// "Server=s;Password=abc;User=u" becomes "Server=s;Password=*****;User=u". The lazy
			// match stops at the first semicolon, quote or end of text.
			if (parameter.ParameterName.Contains("ConnectionStrings"))
			{
				string oldValue = parameter.OldValue;
				string newValue = parameter.NewValue;
				Regex regex = new Regex("(?<=Password=).+?(?=(;|'|\"|$))");
				if (oldValue != null)
				{
					parameter.OldValue = regex.Replace(oldValue, "*****");
				}
				if (newValue != null)
				{
					parameter.NewValue = regex.Replace(newValue, "*****");
				}
			}
			// This check is independent of the one above. For this setting both values are
			// replaced outright, even when one was null.
			if (parameter.ParameterName.Contains("DataWarehouseReadOnlyUser:password"))
			{
				parameter.NewValue = "*****";
				parameter.OldValue = "*****";
			}
		}

		[HttpPost]
		[ActionName("event-audit-records")]
		[ApiTypeDescription(ApiAccessType.Private)]
		[ProducesResponseType(typeof(PagedList<EventAuditViewModel>), 200)]
		[ProducesResponseType(typeof(ErrorResponse), 403)]
		public async Task<IActionResult> GetEventAuditRecords([FromBody] EventAuditRecordPageRequest request)
		{
			if (!(await _accessService.IsMethodAccessible(AdminPageType.Logs, AllowOperationType.Read)))
			{
				return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), 403);
			}
			// Here ApplyFilter runs before ApplySearchFilter, the reverse of the other listing
			// actions.
			PagedList<EventAuditViewModel> result = (await _db.EventAuditRecords.OrderByDescending((EventAuditRecord o) => o.ActionTime).ApplyFilter(request).ApplySearchFilter(request)
				.ApplyOrdering(request)
				.ToPagedListAsync(request)).Map<EventAuditRecord, EventAuditViewModel>(_mapper);
			return Ok(result);
		}

		[HttpPost]
		[ActionName("api-calls-audit-records")]
		[ApiTypeDescription(ApiAccessType.Private)]
		[ProducesResponseType(typeof(PagedList<ApiAuditViewModel>), 200)]
		[ProducesResponseType(typeof(ErrorResponse), 403)]
		public async Task<IActionResult> GetApiAuditRecords([FromBody] ApiAuditRecordPageRequest request)
		{
			if (!(await _accessService.IsMethodAccessible(AdminPageType.Logs, AllowOperationType.Read)))
			{
				return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), 403);
			}
			// API-call records go through the same newest-first, filter, order, page and map
			// pipeline, with no post-processing.
			PagedList<ApiAuditViewModel> result = (await _db.ApiAuditRecords.OrderByDescending((ApiAuditRecord o) => o.ActionTime).ApplySearchFilter(request).ApplyFilter(request)
				.ApplyOrdering(request)
				.ToPagedListAsync(request)).Map<ApiAuditRecord, ApiAuditViewModel>(_mapper);
			return Ok(result);
		}

		private string MapSectionToPage(string section)
		{
			return section switch
			{
				"Admin section" => "Администрирование", 
				"Application" => "Приложения", 
				"Dashboard" => "Дашбоарды", 
				"DataSet" => "Наборы данных", 
				"DataSource" => "Источники данных", 
				"Directory" => "Дирестории", 
				"Email reports" => "Рассылка", 
				"Home page" => "Главная страница", 
				"Model" => "Модели", 
				"SecurityRule" => "Правила доступа", 
				"System" => "Системный", 
				"User connector" => "Импорт пользователей", 
				_ => "Неопределено", 
			};
		}
	}
}
