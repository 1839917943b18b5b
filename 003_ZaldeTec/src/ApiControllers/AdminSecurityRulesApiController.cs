/*
 * Exposes a JSON REST API for creating, reading, updating, patching and deleting admin security
 * rules, and for listing admin pages. The create, update, patch and delete endpoints first ask the
 * access-relationships service whether the caller may perform that operation on the security-rules
 * page, and return access denied before touching data if not. Each endpoint hands work to
 * AdminSecurityRulesService and wraps its operation result through ResponseHelper, with a
 * localized success message. Any exception inside the try blocks becomes a 400 carrying the
 * exception text. Read endpoints rewrite the CreatedBy and ModifiedBy ids into user names before
 * returning.
 */
using ZaldeTec.Database.Models.Enums;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Responses;
using ZaldeTec.Helpers;
using ZaldeTec.Models.Admin;
using ZaldeTec.Models.Enums;
using ZaldeTec.Resources;
using ZaldeTec.SerializationTypes.Admin;
using ZaldeTec.Services;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.AdminSecurityRules;
using ZaldeTec.ViewModels.Paginator;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.ApiControllers
{
    /// <summary>
    /// Контроллер для управления правами доступа администраторов системы<br></br> 
    /// </summary>
    [Authorize(AuthenticationSchemes = "Bearer")]
    [CheckBlockedTokens]
    [ApiController]
    [Route("api/v0/admin/access-rule")]
    [Consumes("application/json")]
    [Produces("application/json")]
    [Tags("Admin security rules API")]
    public class AdminSecurityRulesApiController : ControllerBase
    {
        /// <summary>
        /// Maps incoming request objects onto AdminSecurityRule models, either as new objects or
        /// onto already loaded ones.
        /// </summary>
        private readonly IMapper _mapper;
        private readonly AdminSecurityRulesService _service;
        private readonly IStringLocalizer<AdminSecurityRule> _localizer;

        /// <summary>
        /// Used only to turn creator and modifier ids into display names for read responses.
        /// </summary>
        private readonly IUsersService _usersService;
        private readonly IPersistentDataService _persistentDataService;
        private readonly IAdminAccessRelationshipsService _accessService;

        /// <inheritdoc cref="AdminSecurityRulesApiController"/>
        public AdminSecurityRulesApiController(
            IMapper mapper,
            AdminSecurityRulesService service,
            IStringLocalizer<AdminSecurityRule> localizer,
            IUsersService usersService,
            IPersistentDataService persistentDataService,
            IAdminAccessRelationshipsService accessService)
        {
            _mapper = mapper;
            _service = service;
            _localizer = localizer;
            _usersService = usersService;
            _persistentDataService = persistentDataService;
            _accessService = accessService;
        }

        #region CRUD

        /// <summary>
        /// Метод сохранения объекта в БД
        /// </summary>
        [HttpPost]
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        public async Task<IActionResult> Create(AdminSecurityRuleRequest input, CancellationToken cancellationToken)
        {
            // The permission check sits outside the try block, so an exception thrown by the
            // access service is not turned into the 400 response below.
            var isAccessible = await _accessService.IsMethodAccessible(AdminPageType.AdminSecurityRules, AllowOperationType.Create);
            if (!isAccessible)
            {
                return ResponseHelper.CreateResponse(OperationResult.AccessDenied());
            }
            try
            {
                // The request is mapped to a fresh model, so every stored value comes from the
                // request body alone.
                var model = _mapper.Map<AdminSecurityRule>(input);
                var operation = await _service.CreateAsync(model, cancellationToken);

                return ResponseHelper.CreateResponse(operation, _localizer["Created"]);
            }
            catch (Exception ex)
            {
                // Every failure, including mapping errors, is reported as 400 with the raw
                // exception message.
                return ResponseHelper.ErrorResponse(ex.Message, 400);
            }
        }

        /// <summary>
        /// Метод обновления объекта в БД
        /// </summary>
        [HttpPut("{id}")]
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        public async Task<IActionResult> Update([FromRoute] int id, AdminSecurityRuleRequest input, CancellationToken cancellationToken)
        {
            // Update is gated by the Update permission. The id comes from the route and is passed
            // separately from the mapped body.
            var isAccessible = await _accessService.IsMethodAccessible(AdminPageType.AdminSecurityRules, AllowOperationType.Update);
            if (!isAccessible)
            {
                return ResponseHelper.CreateResponse(OperationResult.AccessDenied());
            }
            try
            {
                var secRule = _mapper.Map<AdminSecurityRule>(input); 
                var operation = await _service.UpdateAsync(id, secRule, cancellationToken);

                return ResponseHelper.CreateResponse(operation, _localizer["Updated"]);
            }
            catch (Exception ex)
            {
                return ResponseHelper.ErrorResponse(ex.Message, 400);
            }
        }

        /// <summary>
        /// Метод частичного обновления объекта в БД
        /// </summary>
        [HttpPatch("{id}")]
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        public async Task<IActionResult> Patch([FromRoute] int id, [FromBody] AdminSecurityRulePatchRequest input, CancellationToken cancellationToken)
        {
            // Patch is gated by the same Update permission as a full update.
            var isAccessible = await _accessService.IsMethodAccessible(AdminPageType.AdminSecurityRules, AllowOperationType.Update);
            if (!isAccessible)
            {
                return ResponseHelper.CreateResponse(OperationResult.AccessDenied());
            }
            try
            {
                // The entity is loaded first so that only the fields mapped from the patch request
                // change and the rest keep their stored values.
                var operation = await _service.GetAsync(id, cancellationToken);
                // Status 0 is the only case that changes data; any other status, such as not
                // found, is returned as is with no save.
                if (operation.Status == 0)
                {
                    // Maps onto the loaded entity in place rather than creating a new object, so
                    // the following SaveAsync writes these changes.
                    _mapper.Map(input, operation.Result);
                    await _service.SaveAsync(cancellationToken);
                    // The response carries the same operation, so its result is the entity after
                    // the patch was applied.
                    return ResponseHelper.CreateResponse(operation, _localizer["Patch"]);
                }
                else
                {
                    return ResponseHelper.CreateResponse(operation);
                }

            }
            catch (Exception ex)
            {
                return ResponseHelper.ErrorResponse(ex.Message, 400);
            }
        }

        /// <summary>
        /// Метод получения объекта из БД
        /// </summary>
        [HttpGet("{id}")]
        [ProducesResponseType(typeof(AdminSecurityRule), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        public async Task<IActionResult> Get([FromRoute] int id, CancellationToken cancellationToken)
        {
            // Unlike the write endpoints, this read has no permission check.
            try
            {
                var operation = await _service.GetAsync(id, cancellationToken);

                // PrepareData is passed as a delegate, so ResponseHelper decides when, or whether,
                // the user-name substitution runs.
                return await ResponseHelper.CreateResponseAsync(operation, () => PrepareData(operation.Result));
            }
            catch (Exception ex)
            {
                return ResponseHelper.ErrorResponse(ex.Message, 400);
            }
        }

        /// <summary>
        /// Метод получения коллекции объектов из БД
        /// </summary>
        [HttpGet]
        [ProducesResponseType(typeof(PagedList<AdminSecurityRule>), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        public async Task<IActionResult> Get(string? searchText,
            int countOnPage, int page,
            CancellationToken cancellationToken)
        {
            try
            {
                // GetAll returns a query without awaiting it; filtering and paging happen later,
                // inside PrepareData.
                var operation = _service.GetAll();
                return await ResponseHelper.CreateResponseAsync(operation,
                    () => PrepareData(operation, page, countOnPage, searchText, cancellationToken));
            }
            catch (Exception ex)
            {
                return ResponseHelper.ErrorResponse(ex.Message, 400);
            }
        }

        /// <summary>
        /// Метод удаления объекта из БД
        /// </summary>
        [HttpDelete("{id}")]
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        public async Task<IActionResult> Delete([FromRoute] int id, CancellationToken cancellationToken)
        {
            var isAccessible = await _accessService.IsMethodAccessible(AdminPageType.AdminSecurityRules, AllowOperationType.Delete);
            if (!isAccessible)
            {
                return ResponseHelper.CreateResponse(OperationResult.AccessDenied());
            }
            try
            {
                var operation = await _service.DeleteAsync(id, cancellationToken);
                return ResponseHelper.CreateResponse(operation, _localizer["Deleted"]);
            }
            catch (Exception ex)
            {
                return ResponseHelper.ErrorResponse(ex.Message, 400);
            }
        }

        #endregion

        /// <summary>
        /// Returns the admin pages held by the persistent data service as JSON, with no permission
        /// check and no error handling.
        /// </summary>
        [HttpGet("pages")]
        [ProducesResponseType(typeof(AdminPages), 200)]
        public IActionResult GetAdminPages()
        {
            return new JsonResult(_persistentDataService.AdminPages);
        }

        #region private methods

        /// <summary>
        /// Turns the rule query into one page and then swaps user ids for names on that page only.
        /// </summary>
        private async Task<PagedList<AdminSecurityRule>> PrepareData(IOperationResult<IQueryable<AdminSecurityRule>> operation, int page, int countOnPage, string? searchText, CancellationToken cancellationToken)
        {
            // searchText is matched through the paging helper, which gets the Name property for
            // both of its field-name arrays. With page 2 and countOnPage 10 the helper is given
            // those two numbers, and only the rows it returns are passed on.
            PagedList<AdminSecurityRule> response = await PagedList<AdminSecurityRule>.ToPagedListAsync(operation.Result, page, countOnPage, searchText, new string[] { nameof(AdminSecurityRule.Name) }, new string[] { nameof(AdminSecurityRule.Name) }, null, cancellationToken: cancellationToken);
            // Running the name lookup after paging keeps it to at most countOnPage rules rather
            // than the whole table.
            await ReplaceUserIdWithName(response);
            return response;
        }

        /// <summary>
        /// The single-entity overload reuses the collection-based substitution by wrapping the
        /// model in a temporary one-item PagedList.
        /// </summary>
        private async Task<AdminSecurityRule> PrepareData(AdminSecurityRule model)
        {
            PagedList<AdminSecurityRule> tmp = new PagedList<AdminSecurityRule>
            {
                Data = new List<AdminSecurityRule>() { model }
            };

            await ReplaceUserIdWithName(tmp);

            // The temporary list always holds exactly one item, so First returns the same model
            // instance, now with names in place of ids.
            return tmp.Data.First();
        }

        /// <summary>
        /// Mutates the models in collection.Data in place, replacing CreatedBy and ModifiedBy with
        /// user names. Ids are gathered from both fields, empty ones are dropped and duplicates are
        /// removed, so one dictionary call covers the whole page. For example, rules created by "a"
        /// and modified by "b", plus another created by "a", give the id set {a, b}.
        /// </summary>
        private async Task ReplaceUserIdWithName(PagedList<AdminSecurityRule> collection)
        {
            //получаем список уникальных идентификаторов
            IEnumerable<string> UserIds = collection.Data.SelectMany(x => new string[] { x.CreatedBy, x.ModifiedBy }).Where(x => !string.IsNullOrEmpty(x)).Distinct();

            //получаем словарь соответствия идентификаторов имен 
            var userNames = await _usersService.GetUserNamesByIdsDictionary(UserIds);

            //заменяем идентификаторы на имена пользователей
            if (userNames.Any())
            {
                // Skipped entirely when the dictionary is empty, so the models keep their raw ids.
                foreach (var model in collection.Data)
                {
                    if (!string.IsNullOrEmpty(model.CreatedBy))
                    {
                        // An id missing from the dictionary is left unchanged rather than cleared,
                        // so unknown users still show their id.
                        if (userNames.TryGetValue(model.CreatedBy, out string userName))
                        {
                            model.CreatedBy = userName;
                        }
                    }
                    if (!string.IsNullOrEmpty(model.ModifiedBy))
                    {
                        // ModifiedBy is resolved independently of CreatedBy, so one model can end
                        // up with a name in one field and a raw id in the other.
                        if (userNames.TryGetValue(model.ModifiedBy, out string userName))
                        {
                            model.ModifiedBy = userName;
                        }
                    }
                }
            }
        }

        #endregion
    }
}
