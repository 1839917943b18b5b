/*
 * Serves the formula HTTP endpoints under api/v0: the catalogue of functions usable in formulas,
 * and listing, creating, updating and deleting an application's public formulas, plus a hidden
 * endpoint that renders a formula's parse tree as PlantUML text. Create and update follow the same
 * path. They find the application by its external id, check read access and that the caller owns
 * its personal directory, and initialise the application data container. They then validate the
 * formula through GetParsedFormula, check that the title is unique, and write through the
 * modify-expression service. A TokenMissingException whose action is Redirect becomes a
 * method-preserving redirect to the token endpoint, with a callback to the same route. After each
 * create, update or delete call the application's modified info is refreshed, and update also
 * evicts two FusionCache caches by a tag equal to the application's numeric id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZiggyCreatures.Caching.Fusion;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.Function;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Responses;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;
using ZaldeTec.Formulas.GardeBex.Exceptions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Middlewares;
using ZaldeTec.Models.Enums;
using ZaldeTec.Repositories.Implementation.Exppression;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.SerializationTypes.Responses.Common;
using ZaldeTec.Services;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.Services.ResourceServices;
using ZaldeTec.Services.ServiceModel;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Formula;
using HttpH = Microsoft.Net.Http.Headers;

namespace ZaldeTec.ApiControllers.Formulas
{
    [Authorize(AuthenticationSchemes = "Bearer")]
    [CheckBlockedTokens]
    [ApiController]
    [Route("api/v0")]
    [Consumes("application/json")]
    [Produces("application/json")]
    [Tags("Formulas API")]
    public sealed class FormulasApiController : FormulasApiControllerBase
    {
        private ZaldeTecDatabaseContext _db;
        private IFormulasService _formulasService;
        private ResourceServiceProxy _resourceService;
        private UsersService _userService;
        private IDataHandlersService _dataHandlersService;
        private IDataConfigService _dataConfigService;
        private IApplicationDataContainer _applicationDataContainer;
        private IModifyExpressionService _modifyExpressionService;
        private IGetExpressionService _getExpressionService;
        private ILogger<FormulasApiController> _logger;
        private IApplicationRepository _appRepo;
        private IDwhService _dwhService;
        private IApplicationModifiedInfoService _appModifiedInfoService;
        private ITransactionManager<ZaldeTecDatabaseContext> _transactionManager;
        /// <summary>
        /// Settings are read once in the constructor, and only their Enabled flag is consulted, to
        /// decide whether UpdateFormulaAsync evicts the two caches below.
        /// </summary>
        private readonly MemoryCacheSettings _memoryCacheSettings;
        /// <summary>
        /// Both caches are taken from the provider by name, so they are shared with any other code
        /// that asks the provider for the same names; entries are evicted by the application's
        /// numeric id used as a tag.
        /// </summary>
        private readonly IFusionCache _handledExpressionListCache;
        private readonly IFusionCache _handledFormulaConfigCache;

        public FormulasApiController(ZaldeTecDatabaseContext db,
            IStringLocalizer<FormulasApiController> localizer,
            IFormulasService formulasService,
            ResourceServiceProxy resourceService,
            UsersService usersService,
            IStringLocalizer<SharedResource> localizerShared,
            IMapper mapper,
            IReadOnlyFunctionsRepository functionsRepository,
            IDataHandlersService dataHandlersService,
            IDataConfigService dataConfigService,
            IApplicationDataContainer applicationDataContainer,
            IModifyExpressionService modifyExpressionService,
            IGetExpressionService getExpressionService,
            IOptions<MemoryCacheSettings> memoryCacheSettings,
            IFusionCacheProvider cacheProvider,
            ILogger<FormulasApiController> logger,
            IApplicationRepository appRepo,
            IDwhService dwhService,
            IApplicationModifiedInfoService appModifiedInfoService,
            ITransactionManager<ZaldeTecDatabaseContext> transactionManager) : 
            base(localizer, localizerShared, mapper, functionsRepository)
        {
            _db = db;
            _formulasService = formulasService;
            _resourceService = resourceService;
            _userService = usersService;
            _dataHandlersService = dataHandlersService;
            _dataConfigService = dataConfigService;
            _applicationDataContainer = applicationDataContainer;
            _modifyExpressionService = modifyExpressionService;
            _getExpressionService = getExpressionService;
            _logger = logger;
            _appRepo = appRepo;
            _dwhService = dwhService;
            _appModifiedInfoService = appModifiedInfoService;
            _transactionManager = transactionManager;
            this._memoryCacheSettings = memoryCacheSettings.Value;
            this._handledExpressionListCache = cacheProvider.GetCache("HandledExpressionListConfigs");
            this._handledFormulaConfigCache = cacheProvider.GetCache("HandledFormulaConfigs");
        }

        /// <summary>
        /// Получить список агрегатных операций.
        /// </summary>
        /// <remarks>
        /// В случае ошибки выводятся: <br/>
        /// ["InternalServerError"] - Возникла ошибка сервера
        /// </remarks>
        /// <param name="dataType">Тип данных агрегата</param>
        /// <returns>Список агрегатных операций конкретного типа полученного из таблицы функций</returns>
        /// <example>
        /// Get /api/v0/functions/?field_data_type = 9
        /// </example>
        [HttpGet("functions")]
        [ProducesResponseType(typeof(DataBodyResponse<List<FunctionViewModel>>), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public ActionResult GetAggregationFunctions([FromQuery(Name = "field_data_type")]DataSetFieldDataType? dataType)
        {
            // Delegates to the base controller; a missing field_data_type query value arrives as
            // null and is passed on unchanged.
            return base.GetAggregationFunctions(dataType);
        }

        /// <summary>
        /// Получить функции для формул
        /// </summary>
        /// <returns></returns>
        [HttpGet("formulas/functions")]
        [ProducesResponseType(typeof(DataBodyResponse<List<FunctionsGroupViewModel>>), 200)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> GetAllFormulasFunctions([FromQuery(Name = "applicationId")] Guid? applicationId, CancellationToken cToken)
        {
            // Stays Unknown when no applicationId is given, when the application has no data
            // source, or when its source type is neither ClickHouse nor PostgreSql; which
            // functions Unknown yields is up to the functions repository.
            var dataBaseSupport = DataBaseSupport.Unknown;

            if (applicationId.HasValue)
            {
                // The 404 is only possible when an applicationId was supplied; without one the
                // endpoint never touches the database.
                var app = await _appRepo.GetAppOrDefaultAsync(applicationId.Value, cToken);

                if (app == null)
                {
                    return ResponseHelper.ErrorResponse(LocalizerShared["ApplicationIsNotFound"], 404);
                }

                // The data source is resolved by the internal numeric id, not by the external Guid
                // the caller sent.
                var dataSource = await DataSourceHelper.GetDataSourceAsync(_db, app.Id, _dwhService, cToken);

                if (dataSource != null)
                {
                    switch (dataSource.DataSourceType)
                    {
                        case DataSourceType.ClickHouse:
                            dataBaseSupport = DataBaseSupport.ClickHouse;
                            break;
                        case DataSourceType.PostgreSql: 
                            dataBaseSupport = DataBaseSupport.PostgreSQL;
                            break;
                        default:
                            dataBaseSupport = DataBaseSupport.Unknown;
                            break;
                    }
                }
            }
            
            // Exactly five groups are built in a fixed order: aggregation, math, string, text and
            // date.
            var result = new List<FunctionsGroupViewModel>(5)
            {
                new()
                {
                    // Only the aggregation group filters out functions of type Constant; the other
                    // groups pass the repository result straight to the mapper.
                    Functions = Mapper.Map<IEnumerable<FunctionViewModel>>(FunctionsRepository.GetGroupFunctions(FunctionsGroup.Aggregation, dataBaseSupport).Where(f => f.FunctionType != FunctionType.Constant)),
                    GroupTitle = Localizer["AggregationFunctionsTitle"]
                },
                new()
                {
                    Functions = Mapper.Map<IEnumerable<FunctionViewModel>>(FunctionsRepository.GetGroupFunctions(FunctionsGroup.Math, dataBaseSupport)),
                    GroupTitle = Localizer["GeneralMathFunctionsTitle"]
                },
                new()
                {
                    Functions = Mapper.Map<IEnumerable<FunctionViewModel>>(FunctionsRepository.GetGroupFunctions(FunctionsGroup.String, dataBaseSupport)),
                    GroupTitle = Localizer["GeneralStringFunctionsTitle"]
                },
                new()
                {
                    Functions = Mapper.Map<IEnumerable<FunctionViewModel>>(FunctionsRepository.GetGroupFunctions(FunctionsGroup.Text, dataBaseSupport)),
                    GroupTitle = Localizer["AdditionalFunctionsTitle"]
                },
                new() 
                { 
                    Functions = Mapper.Map<IEnumerable<FunctionViewModel>>(FunctionsRepository.GetGroupFunctions(FunctionsGroup.Date, dataBaseSupport)),
                    GroupTitle = Localizer["GeneralDateFunctionsTitle"]
                }
            };

            // Each group's sequence is replaced by one sorted by the Function property, so the
            // order inside a group comes from the name rather than the repository.
            result.ForEach(group => group.Functions = group.Functions.OrderBy(function => function.Function));
            // Empty groups are dropped. For example, if the repository returns no date functions
            // for the chosen database, the response holds four groups.
            return Ok(DataBodyResponse.Create(result.Where(w => w.Functions.Any())));
        }

        /// <summary>
        /// Получить все формулы приложения
        /// </summary>
        /// <param name="applicationId"></param>
        /// <returns></returns>
        [HttpGet("formulas")]
        [TicketUser]
        [ProducesResponseType(typeof(IEnumerable<FormulaResponse>), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> GetApplicationFormulas([FromQuery(Name = "application_id")] Guid applicationId)
        {
            // A missing application_id query value binds as Guid.Empty for this non-nullable Guid,
            // so it is rejected here as a required parameter with 400.
            if (applicationId == Guid.Empty)
            {
                return ResponseHelper.ErrorResponse(Localizer["ParameterIsRequired", nameof(applicationId)].ToString(), 400);
            }

            var application = await _appRepo.GetAppOrDefaultAsync(applicationId);

            if (application is null)
            {
                return ResponseHelper.ErrorResponse(LocalizerShared["ApplicationIsNotFound"], 404);
            }
            
            // Access is checked against the internal numeric id as a string, with the Read
            // operation.
            var isAccessible = await _resourceService.IsResourceAccessible(User, ResourceType.Application,
                application.Id.ToString(), ZaldeTecOperations.Read);

            if (!isAccessible)
            {
                return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), 403);
            }

            // Only public formulas are read, filtered by the internal application id.
            var getResult = await _getExpressionService.GetPublicFormulasAsync(new ExpressionApplicationReferenceRepositoryFilter
            {
                ApplicationId = new PropertyFilter<int> { Equal = application.Id }
            });

            // Ok falls through to the mapping below. NoContent returns 200 with an empty list
            // instead of 404, and Failed returns 400 with the service exception's message.
            switch (getResult.Status)
            {
                case StatusOperation.Ok:
                    break;
                case StatusOperation.Failed:
                    return BadRequest(new ErrorResponse(getResult.Exception.Message));
                case StatusOperation.NoContent:
                    return Ok(new List<FormulaResponse>());
            }

            var result = getResult.Result
                .Select(s => new FormulaResponse
                {
                    Id = s.ExpressionId,
                    Formula = s.FormulaText,
                    Title = s.Title,
                    IsSqlMode = s.IsSqlMode
                })
                .ToList();

            // The list is sorted by title with the default string comparer before it is returned.
            return Ok(result.OrderBy(x => x.Title));
        }

        /// <summary>
        /// Создать формулу
        /// </summary>
        /// <remarks>
        /// Обязательные параметры:<br/>
        /// ["ApplicationId"] - ключ доступа приложения к которому принадлежит формула<br/>
        /// ["Title"] - название формулы<br/>
        /// ["Formula"] - сама формула<br/>
        /// В случае ошибки выводятся:<br/>  
        /// ["Success"] - Формула успешно создана<br/>
        /// ["Error"] - Произошла ошибка
        /// </remarks>
        /// <param name="formulaModel">Модель формулы</param>
        /// <returns>Статус операции</returns>
        [HttpPost("formula")]
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        [TraceEventsCollecting]
        public async Task<IActionResult> CreateFormula(FormulaViewModel formulaModel, CancellationToken cToken)
        {
            // Directory is included because the ownership check below reads its type and owner id.
            var application = await _db.Applications
                .Include(a => a.Directory)
                .FirstOrDefaultAsync(a => a.ExternalId == formulaModel.ApplicationId, cToken);

            if (application == null)
            {
                return ResponseHelper.ErrorResponse(LocalizerShared["ApplicationIsNotFound"], 404);
            }

            // The user id is resolved from the identity name and compared with the directory
            // owner, so the caller must be authorised and own the directory.
            var userId = await _userService.GetUserIdByName(User.Identity.Name);

            var isAccessible = await _resourceService.IsResourceAccessible(User, ResourceType.Application,
                application.Id.ToString(), ZaldeTecOperations.Read, cToken: cToken);

            // Только владелец приложения может создать формулу для публичного использования
            if (!isAccessible || application.Directory.DirectoryType != DirectoryType.Personal
                              || application.Directory.OwnerId != userId)
            {
                return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), 403);
            }

            // This runs before the try block, so a TokenMissingException thrown here is not turned
            // into a redirect by the handler below.
            await _applicationDataContainer.InitializeAsync(application.Id, cToken);

            try
            {
                // Only validation matters here; the converted formula text is discarded.
                // GetParsedFormula looks the application up again by its external id.
                var (actionResult, _) = await GetParsedFormula(formulaModel);
                if (actionResult != null) return actionResult;

                // The transaction is opened before the title check, so the check, the insert and
                // the modified-info update share it. It may be null, in which case this method
                // commits nothing. Any early return below disposes it without calling CommitAsync.
                await using var transaction =
                    await _transactionManager.BeginTransactionIfNotExistsAsync(IsolationLevel.Serializable, cToken);

                var checkTitleResult =
                    await _getExpressionService.GetPublicFormulasAsync(new ExpressionApplicationReferenceRepositoryFilter
                    {
                        Title = new StringFilter {EqualsIgnoreCase = formulaModel.Title},
                        ApplicationId = new PropertyFilter<int> {Equal = application.Id}
                    });

                // Ok means a public formula with the same title already exists, compared
                // case-insensitively; for example, "Revenue" collides with "revenue" and yields
                // 400. NoContent falls through to the insert.
                switch (checkTitleResult.Status)
                {
                    case StatusOperation.Ok:
                        return BadRequest(new ErrorResponse(Localizer["FormulaAlreadyExist",
                            formulaModel.Title].ToString()));
                    case StatusOperation.Failed:
                        return BadRequest(new ErrorResponse(checkTitleResult.Exception.Message));
                }

                // A null IsSqlMode is stored as false, and public formulas are always created with
                // IsVariable false.
                var createResult = await _modifyExpressionService.CreatePublicExpressionAsync(new PublicExpressionServiceModel
                {
                    ApplicationId = application.Id,
                    IsSqlMode = formulaModel.IsSqlMode ?? false,
                    FormulaText = formulaModel.Formula,
                    Title = formulaModel.Title,
                    IsVariable = false
                }, cToken);

                if (createResult.Status == StatusOperation.Failed)
                {
                    return BadRequest(new ErrorResponse(createResult.Exception.Message));
                }

                // The modified-info update runs before the commit, inside the same transaction
                // when one was opened here.
                await _appModifiedInfoService.TryUpdateApplicationModifiedInfoAsync(application.Id);

                if (transaction is not null)
                    await transaction.CommitAsync(cToken);

                // The success body carries the new expression id returned by the service.
                return Ok(new SuccessResponse(Localizer["FormulaCreated"].ToString(), 
                    createResult.Result.ExpressionId));
            }
            catch (TokenMissingException ex)
            when (ex.Action == ActionReceiveToken.Redirect)
            {
                _logger.LogTrace("Redirect to get TGS for external service.");
                return RedirectPreserveMethod(
                    $"/api/v0/create-token-to-external-resource?callbackLink=/api/v0/formula&memoryKey={ex.MemoryKey}");
            }
            
        }

        /// <summary>
        /// Обновить формулу
        /// </summary>
        /// <remarks>
        /// Обязательные параметры:<br/>
        /// ["ApplicationId"] - Ключ приложения<br/>
        /// ["Title"] - Заголовок формулы<br/>
        /// ["Formula"] - Тело формулы<br/>
        /// В случае ошибки выводятся:<br/>  
        /// ["Success"] - Формула успешно обновлена<br/>
        /// ["Error"] - Произошла ошибка
        /// </remarks>
        /// <param name="expressionId">Id формулы</param>
        /// <param name="formulaModel">Модель формулы</param>
        /// <returns>Статус операции</returns>
        [HttpPut("formula/{expressionId}")]
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
        [TraceEventsCollecting]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> UpdateFormulaAsync(int expressionId, FormulaViewModel formulaModel, CancellationToken cToken)
        {
            var application = await _db.Applications
                .Include(app => app.Directory)
                .FirstOrDefaultAsync(app => app.ExternalId == formulaModel.ApplicationId);

            if (application == null)
            {
                return ResponseHelper.ErrorResponse(LocalizerShared["ApplicationIsNotFound"], 404);
            }

            var userId = await _userService.GetUserIdByName(User.Identity.Name);

            var isAccessible = await _resourceService.IsResourceAccessible(User, ResourceType.Application,
                application.Id.ToString(), ZaldeTecOperations.Read, cToken: cToken);

            // Только владелец приложения может редактировать формулу для публичного использования
            if (!isAccessible || application.Directory.DirectoryType != DirectoryType.Personal
                              || application.Directory.OwnerId != userId)
            {
                // Built as a JsonResult with status 403, which has the same shape as the
                // ResponseHelper error responses used elsewhere.
                return new JsonResult
                (
                    new ErrorResponse(LocalizerShared["AccessDenied"].ToString())
                )
                { StatusCode = 403 };
            }

            await _applicationDataContainer.InitializeAsync(application.Id, cToken);

            try
            {
                // The cycle check is given the title with the "_public_formula" suffix; a formula
                // titled "Margin" is checked under the name "Margin_public_formula".
                if (_formulasService.CheckCycleReferenceForUpdateReferenceFormulaAndVariable(
                        formulaModel.Title + "_public_formula", formulaModel.Formula))
                {
                    // The exception is created only to reuse its message in the 400 body and is
                    // never thrown.
                    var ex = new FormulaParsingCycleReferenceDetectException(new List<string>(1) { formulaModel.Formula });
                    return BadRequest(new ErrorResponse(ex.Message));
                }

                var (actionResult, _) = await GetParsedFormula(formulaModel);
                if (actionResult != null) return actionResult;

                // The stored formula is found by expression id alone; whether it belongs to the
                // application is checked afterwards.
                var getResult = await _getExpressionService.GetPublicFormulasAsync(new ExpressionApplicationReferenceRepositoryFilter
                {
                    ExpressionId = new PropertyFilter<int>{ Equal = expressionId}
                });

                // The placeholder is replaced only when the status is Ok; NoContent and Failed
                // return before it is used.
                var sourceFormula = new ExpressionApplicationReferenceRepositoryModel();
                switch (getResult.Status)
                {
                    case StatusOperation.Ok:
                        sourceFormula = getResult.Result.First();
                        break;
                    case StatusOperation.NoContent:
                        return ResponseHelper.ErrorResponse(Localizer["FormulaNotFound", formulaModel.Title].ToString(), 404);
                    case StatusOperation.Failed:
                        return BadRequest(new ErrorResponse(getResult.Exception.Message));
                }

                // Rejects an expression that belongs to a different application than the one named
                // in the body, so a caller cannot edit another application's formula through an
                // application they own.
                if (sourceFormula.ApplicationId != application.Id)
                {
                    return BadRequest(new ErrorResponse(Localizer["InvalidInputValue", "application_id"].ToString()));
                }
                
                // The uniqueness check runs only when the title changed, by ordinal comparison, so
                // saving a formula under its own title does not collide with itself.
                if (sourceFormula.Title != formulaModel.Title)
                {
                    var checkTitleResult =
                        await _getExpressionService.GetPublicFormulasAsync(new ExpressionApplicationReferenceRepositoryFilter
                        {
                            Title = new StringFilter {EqualsIgnoreCase = formulaModel.Title},
                            ApplicationId = new PropertyFilter<int> {Equal = application.Id}
                        });

                    switch (checkTitleResult.Status)
                    {
                        case StatusOperation.Ok:
                            return BadRequest(new ErrorResponse(Localizer["FormulaAlreadyExist",
                                formulaModel.Title].ToString()));
                        case StatusOperation.Failed:
                            return BadRequest(new ErrorResponse(checkTitleResult.Exception.Message));
                    }
                }
                
                // The first model carries the requested values and the second the stored ones.
                // Both point at the same public reference id, and the first uses the route's
                // expressionId.
                var updateResult = await _modifyExpressionService.UpdatePublicExpressionsAsync(
                    new PublicExpressionServiceModel
                    {
                        Title = formulaModel.Title,
                        IsSqlMode = formulaModel.IsSqlMode ?? false,
                        ApplicationId = application.Id,
                        FormulaText = formulaModel.Formula,
                        ExpressionPublicReferenceId = sourceFormula.Id,
                        ExpressionId = expressionId
                    },
                    new PublicExpressionServiceModel
                    {
                        Title = sourceFormula.Title,
                        IsSqlMode = sourceFormula.IsSqlMode,
                        ApplicationId = sourceFormula.ApplicationId,
                        FormulaText = sourceFormula.FormulaText,
                        ExpressionPublicReferenceId = sourceFormula.Id,
                        ExpressionId = sourceFormula.ExpressionId
                    });

                if (updateResult.Status == StatusOperation.Failed)
                {
                    return BadRequest(new ErrorResponse(updateResult.Exception.Message));
                }

                // Eviction happens only after a successful update, and only when memory caching is
                // enabled; both caches are cleared for every entry tagged with this application's
                // numeric id.
                if (_memoryCacheSettings.Enabled)
                {
                    await this._handledExpressionListCache.RemoveByTagAsync(application.Id.ToString(), token: cToken);
                    await this._handledFormulaConfigCache.RemoveByTagAsync(application.Id.ToString(), token: cToken);
                }
                
                // This call passes the user id and cancellation token, which the create path does
                // not.
                await _appModifiedInfoService.TryUpdateApplicationModifiedInfoAsync(application.Id, userId, cToken);
                
                return Ok(
                    new SuccessResponse(Localizer["FormulaWasEditedSuccessfully"].ToString(),
                        updateResult.Result.ExpressionPublicReferenceId));
            }
            catch (TokenMissingException ex)
            when (ex.Action == ActionReceiveToken.Redirect)
            {
                _logger.LogTrace("Redirect to get TGS for external service.");
                return RedirectPreserveMethod(
                    $"/api/v0/create-token-to-external-resource?callbackLink=/api/v0/formula/{expressionId}&memoryKey={ex.MemoryKey}");
            }
            catch (Exception ex)
            {
                return ResponseHelper.ErrorResponse(ex.Message,(int)HttpStatusCode.BadRequest);
            }
        }

        /// <summary>
        /// Удалить формулу по id
        /// </summary>
        /// <remarks>
        /// Обязательные параметры:<br/>
        /// ["id"] - Уникальный id формулы<br/>
        /// В случае ошибки выводятся:<br/>
        /// ["Success"] - Формула успешно удалена<br/>
        /// ["Error"] - Произошла ошибка
        /// </remarks>
        /// <param name="id">Id формулы</param>
        /// <returns>Статус операции</returns>
        [HttpDelete("formula/{id}")]
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> DeleteFormula(int id)
        {
            // The formula is fetched first because the route id is the only input; the owning
            // application is derived from it.
            var getResult = await _getExpressionService.GetPublicFormulasAsync(new ExpressionApplicationReferenceRepositoryFilter
            {
                ExpressionId = new PropertyFilter<int> { Equal = id }
            });
            
            var sourceFormula =  new ExpressionApplicationReferenceRepositoryModel();
            switch (getResult.Status)
            {
                case StatusOperation.Ok:
                    // When several rows match the expression id, the first one decides which
                    // application is checked.
                    sourceFormula = getResult.Result[0];
                    break;
                case StatusOperation.NoContent:
                    return ResponseHelper
                        .ErrorResponse(Localizer["FormulaNotFound", id].ToString(), 404);
                case StatusOperation.Failed:
                    return BadRequest(new ErrorResponse(getResult.Exception.Message));
            }
            
            // The application is looked up by the internal id stored on the formula, with
            // Directory included for the ownership check.
            var application = await _db.Applications
                .Include(a => a.Directory)
                .FirstOrDefaultAsync(a => a.Id == sourceFormula.ApplicationId);
            
            var userId = await _userService.GetUserIdByName(User.Identity.Name);
            
            var isAccessible = await _resourceService.IsResourceAccessible(User, ResourceType.Application,
                application.Id.ToString(), ZaldeTecOperations.Read);

            // Только владелец приложения может удалить формулу для публичного использования
            if (!isAccessible || application.Directory.DirectoryType != DirectoryType.Personal
                              || application.Directory.OwnerId != userId)
            {
                return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), 403);
            }
            
            // The delete result is not inspected before the modified-info update, so the update
            // runs whatever the delete status; ResponseHelper.CreateResponse turns the result into
            // the HTTP response.
            var deleteOperationResult = await _modifyExpressionService.DeletePublicExpressionAsync(id);

            await _appModifiedInfoService.TryUpdateApplicationModifiedInfoAsync(application.Id, userId);
            
            return ResponseHelper.CreateResponse(deleteOperationResult, Localizer["FormulaWasDeleted"].ToString());
        }

        /// <summary>
        /// Получить и проверить распарсенную формулу из запроса
        /// </summary>
        /// <remarks>
        /// В случае ошибки выводятся (в качестве ActionResult):<br/>
        /// ["Error"] - формула не соответствует формату<br/>
        /// </remarks>
        /// <param name="formulaModel">Модель формулы</param>
        /// <returns>ActionResult и распарсенная формула. В случае получения не пустого ActionResult, string будет null</returns>
        private async Task<(IActionResult, string)> GetParsedFormula(FormulaViewModel formulaModel)
        {
            // The application is looked up again by external id, independently of the caller's
            // lookup, and a missing one yields a 404 tuple.
            var app = await _db.Applications.FirstOrDefaultAsync(x =>
                x.ExternalId == formulaModel.ApplicationId);

            if (app == null)
            {
                return (ResponseHelper.ErrorResponse(LocalizerShared["ApplicationIsNotFound"], 404), null);
            }
            
            try
            {
                // Only an explicit true selects SQL mode, so a null IsSqlMode goes down the
                // expression branch.
                if (formulaModel.IsSqlMode == true)
                {
                    // In SQL mode the text is only converted to its id form; the expression-list
                    // validation below is skipped.
                    var sqlFormula = _formulasService.GetFormulaSqlWithIdsAsync(formulaModel.Formula, app.Id);

                    return (null, sqlFormula);
                }
                else
                {
                    // The expression list is discarded; the call is made for the exceptions it
                    // throws on bad fields, formulas or modes, which are caught below. The
                    // connectivity check from the data config service is passed in as a callback.
                    _formulasService.GetExpressionListWithNewMethod(formulaModel.Formula,
                        app.Id,
                        _dataHandlersService.GetDataWarehouseHandler,
                        new DataConfigAdditional(),
                        _dataConfigService.CheckDataConfigFieldsConnectivity);

                    var formula = _formulasService.GetFormulaWithIds(formulaModel.Formula,app.Id);

                    return (null, formula);
                }
            }
            catch (FieldNotFoundException e)
            {
                // Unknown fields, unknown referenced formulas and mixed modes all map to 404 with
                // a localized message that names the offender.
                return (ResponseHelper.ErrorResponse(Localizer["FieldNotFound", e.NotFoundField], 404), null);
            }
            catch (FormulaNotFoundException e)
            {
                return (ResponseHelper.ErrorResponse(Localizer["FormulaNotFound", e.FormulaName], 404), null);
            }
            catch (FormulaDifferentModeException)
            {
                return (ResponseHelper.ErrorResponse(Localizer["FormulaDifferentMode"], 404), null);
            }
            catch (TokenMissingException)
            {
                // Rethrown so the caller's redirect handler can see it; otherwise the general
                // catch below would turn it into a 400.
                throw;
            }
            catch (Exception e)
            {
                // Any other failure becomes 400 with the raw exception message, and the formula
                // element of the tuple is null.
                return (BadRequest(new ErrorResponse(e.Message)), null);
            }
        }

        /// <summary>
        /// Запросить тест формулы
        /// </summary>
        /// <param name="input"></param>
        /// <param name="appId"></param>
        /// <param name="cToken"></param>
        /// <returns></returns>
        [HttpPost("testformula/{appId}")]
        [ApiTypeDescription(ApiAccessType.Private)]
        [ApiExplorerSettings(IgnoreApi = true)]
        public async Task<IActionResult> TestFormulaAsync([FromBody] string input,
            [FromRoute] Guid appId,
            CancellationToken cToken)
        {
            // appId here is the external Guid; the internal id of the resolved application is used
            // for everything after this.
            var application = await _appRepo.GetAppOrDefaultAsync(appId, cToken);

            if (application == null)
            {
                return ResponseHelper.ErrorResponse(LocalizerShared["ApplicationIsNotFound"], 404);
            }

            await _applicationDataContainer.InitializeAsync(application.Id, cToken);

            var formulaGenerator = new ZaldeTec.Formulas.GardeBex.Generators.FormulaGenerator(this.Localizer);

            ZaldeTec.Formulas.GardeBex.AST.BaseASTNode.IASTNode tree = null;

            try
            {
                // Field types are resolved through a callback that looks up a field by alias and
                // data set name inside this application. The visitor gets two empty dictionaries
                // and a null final argument.
                tree = formulaGenerator.GetTree(input, new ZaldeTec.Formulas.Visitors.TypeFormulaVisitor(
                    (fieldAlias,
                        dsName) => _formulasService.GetField(fieldAlias, dsName, application.Id).DataType,
                    new Dictionary<string, string>(),
                    new Dictionary<string, string>(),
                    null));
            }
            catch (ZaldeTec.Formulas.GardeBex.Exceptions.FormulaNotFoundEntityException ex)
            {
                // The body is a plain JSON string rather than an ErrorResponse, and it names the
                // missing entity from both items of the exception's tuple.
                return new JsonResult($"Набор '{ex.Entity.Item1}'[{ex.Entity.Item2}] не найден в приложении") { StatusCode = 400 };
            }
            catch (ZaldeTec.Formulas.GardeBex.Exceptions.FormulaSyntaxException ex)
            {
                // When the source formula is known the message is prefixed with it; a source "a"
                // and message "m" give "a = m".
                if (ex.SourceFormula != null)
                    return new JsonResult(new ErrorResponse($"{ex.SourceFormula} = {ex.Message}")) { StatusCode = 400 };
                else
                    return new JsonResult(new ErrorResponse(ex.Message)) { StatusCode = 400 };
            }
            catch (Exception ex)
            {
                return new JsonResult(new ErrorResponse(ex.Message)) { StatusCode = 400 };
            }

            // Every catch above returns, so the tree is non-null when the PlantUML visitor walks
            // it.
            var visitor = new ZaldeTec.Formulas.Visitors.PlantUMLASTVisitor();
            tree.Access(visitor);

            // The PlantUML text is encoded as UTF-8 and sent as a text/plain download named
            // formula.plantuml.
            return new FileStreamResult(new MemoryStream(Encoding.UTF8.GetBytes
                (visitor.GetPlantUMLString(input))), new HttpH.MediaTypeHeaderValue("text/plain"))
            { FileDownloadName = "formula.plantuml" };

        }
    }
}
