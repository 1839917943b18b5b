/*
 * Returns the items of one dashboard over HTTP GET. The dashboard id is bound from the query
 * string, because the route has no segment for it. Items are loaded through
 * DashboardItemRepositoryService and mapped with AutoMapper into a single
 * DashboardItemsListViewModel. A BusinessException becomes a 400 carrying its message; other
 * exception types are not caught here.
 */
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Responses;
using ZaldeTec.Services.RepositoryService;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Dashboard.Item;

namespace ZaldeTec.ApiControllers
{
    /// <summary>
    /// Элементы дашбордов
    /// </summary>
    [ApiController]
    [Produces("application/json")]
    [Consumes("application/json")]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [CheckBlockedTokens]
    [Route("api/v0/dashboardItems")]
    [Tags("Dashboard items API")]
    public sealed class DashboardItemsApiController : ControllerBase
    {
        private readonly DashboardItemRepositoryService _dashboardItemRepositoryService;
        private readonly IMapper _mapper;

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="DashboardItemsApiController"/>.
        /// </summary>
        /// <param name="dashboardItemRepositoryService">Сервис для работы с репозиторием элементов дашборда.</param>
        /// <param name="mapper">Automapper.</param>
        public DashboardItemsApiController(DashboardItemRepositoryService dashboardItemRepositoryService, IMapper mapper)
        {
            _dashboardItemRepositoryService = dashboardItemRepositoryService;
            _mapper = mapper;
        }

        /// <summary>
        /// Получить список элементов дашборда.
        /// </summary>
        /// <param name="dashboardId">Идентификатор дашборда.</param>
        /// <returns>Вернет коллекцию элементов дашборда.</returns>
        [HttpGet]
        [ProducesResponseType(typeof(DashboardItemsListViewModel), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> GetDashboardItems(int dashboardId)
        {
            try
            {
                // With no route segment for it, the id binds from the query, as in GET
                // api/v0/dashboardItems?dashboardId=5.
                var items = await _dashboardItemRepositoryService.GetAsync(dashboardId);

                // Mapping runs inside the try, so a BusinessException raised while mapping also
                // becomes the 400 below.
                return new JsonResult(_mapper.Map<DashboardItemsListViewModel>(items))
                {
                    StatusCode = StatusCodes.Status200OK
                };
            }
            catch (BusinessException ex)
            {
                // Only the exception message is sent back, wrapped in ErrorResponse; any other
                // exception type leaves this action unhandled.
                return BadRequest(new ErrorResponse(ex.Message));
            }
        }
    }
}
