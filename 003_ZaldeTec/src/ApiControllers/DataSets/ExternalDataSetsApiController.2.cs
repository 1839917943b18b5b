using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using ZaldeTec.Core.Configuration;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Services.Access.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.ResourceServices;
using ZaldeTec.UserAuth;
using AutoMapper;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Responses;
using ZaldeTec.SerializationTypes.Responses.Common;
using ZaldeTec.ViewModels.DataSet;
using System.Security.Claims;

namespace ZaldeTec.ApiControllers.DataSets
{
    /// <summary>
    /// Набор методов для работы с датасетами по внешнему REST Api
    /// </summary>
    [Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
    [CheckBlockedTokens]
    [Route("api/external/v0")]
    [Consumes("application/json")]
    [Produces("application/json")]
    [Tags("DataSets External API")]
    [ApiController]
    public sealed class ExternalDataSetsApiController : DataSetsApiControllerBase
    {
        /// <summary>
        /// Конструктор контроллера
        /// </summary>
        public ExternalDataSetsApiController(ZaldeTecDatabaseContext db, IDataSetsService dataSetsService,
            IDataHandlersService dataHandlersService, ISubDatasetsService subDatasetsService,
            IQueryDataService queryDataService,
            IStringLocalizer<DataSetsApiController> localizer, IStringLocalizer<SharedResource> localizerShared,
            IAccessCheckerFacade accessCheckerFacade,
            IAuditService auditService, IMapper mapper, ResourceServiceProxy resourceService,
            IOptions<DatabaseSettings> databaseSettings, IUsersService usersService,
            IZaldeTecContextSequenceService sequenceService, IDwhService dwhService)
            : base(db, dataSetsService, dataHandlersService, subDatasetsService, queryDataService, localizer,
                localizerShared, accessCheckerFacade, auditService, mapper, resourceService, databaseSettings, 
                usersService, sequenceService, dwhService)
        {
        }

        /// <summary>
        /// Получить типы данных для полей
        /// </summary>
        /// <remarks>Выводит информацию о возможных типах полей для мета-данных внешнего приложения</remarks>
        /// <returns>Спискок типов полей</returns>
        [HttpGet("data-field-datatypes")]
        public override Task<IActionResult> GetDataFieldDataTypes() 
            => base.GetDataFieldDataTypes();

        /// <summary>
        /// Получить список наборов данный источника данных для репликации
        /// </summary>
        /// <returns>Список наборов данных</returns>
        [HttpGet("datasets")]
        [ProducesResponseType(typeof(DataBodyResponse<List<ReplaceDataSetResponse>>), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        public override Task<IActionResult> GetReplaceDataSets(Guid applicationId, CancellationToken cToken)
            => base.GetReplaceDataSets(applicationId, cToken);

        /// <summary>
        /// Получить набор данных по его id
        /// </summary>
        /// <param name="id">id набора данных</param>
        /// <param name="cToken">Токен отмены операции</param>
        /// <returns>Информация по набору данных</returns>
        [HttpGet("dataset/{id}")]
        [ProducesResponseType(typeof(GetDataSetByIdViewModel), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        public override Task<IActionResult> GetDataSetByIdAsync([FromRoute] int id, CancellationToken cToken = default)
            => base.GetDataSetByIdAsync(id, cToken);
        
        /// <summary>
        /// Получить список наборов данных
        /// </summary>
        /// <remarks>Пагинация списка</remarks>
        /// <returns>Список наборов данных</returns>
        [HttpPost("datasets")]
        [ProducesResponseType(typeof(PagedList<DataSetViewModel>), 200)]
        [CheckBlockedTokens]
        public override Task<IActionResult> GetAllDataSetsPaginator([FromBody] DataSetPageRequest input, CancellationToken cToken)
            => base.GetAllDataSetsPaginator(input, cToken);
        
        /// <summary>
        /// Обновить информацию о наборе данных
        /// </summary>
        /// <param name="id">Id набора данных</param>
        /// <param name="dataSetInput">Данные набора данных</param>
        /// <param name="cancellationToken">Токен отмены</param>
        /// <returns>Признак успешного выполнения операции</returns>
        [HttpPut("dataset/{id}")]
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        public override Task<IActionResult> ChangeDataSet([FromBody] DataSetViewModel dataSetInput, [FromRoute] int id, CancellationToken cancellationToken)
            => base.ChangeDataSet(dataSetInput, id, cancellationToken);
    }
}
