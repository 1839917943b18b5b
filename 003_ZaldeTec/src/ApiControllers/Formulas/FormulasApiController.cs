/*
 * Serves the HTTP endpoints that list formula functions, and that list, create, update and delete
 * an application's public formulas. It also has a hidden endpoint that renders a parsed formula as
 * a PlantUML text file. The create, update and delete endpoints follow the same steps. They
 * resolve the application and check that the caller has read access. They also check that the
 * application sits in a personal directory owned by the caller. Before parsing, they initialize
 * the shared application data container. Parsing goes through GetParsedFormula, which turns parser
 * exceptions into error responses but rethrows TokenMissingException so the endpoint can redirect
 * to the external-token route. Creation runs inside a serializable transaction, and update clears
 * the application's tagged entries in two caches when caching is enabled.
 */
using AutoMapper;
using Hangfire;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Constants;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.Function;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.Responses;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;
using ZaldeTec.Formulas;
using ZaldeTec.Formulas.GardeBex.AST;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;
using ZaldeTec.Formulas.GardeBex.Exceptions;
using ZaldeTec.Formulas.GardeBex.Generators;
using ZaldeTec.Formulas.Visitors;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Repositories;
using ZaldeTec.Repositories.Implementation.Exppression;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.SerializationTypes.Responses.Common;
using ZaldeTec.Services;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.ApplicationServices;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.Services.ServiceModel;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.Application;
using QLicenseCore;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Caching;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Middlewares;
using ZaldeTec.ViewModels.Formula;

namespace ZaldeTec.ApiControllers.Formulas
{
    /// <summary>
    /// Requires a JWT bearer token and passes through the CheckBlockedTokens filter; all routes sit
    /// under api/v0 and exchange JSON. Localizer, LocalizerShared, Mapper, FunctionsRepository and
    /// GetAggregationFunctions come from FormulasApiControllerBase, which receives the localizer,
    /// shared localizer, mapper and functions repository from this constructor.
    /// </summary>
    [Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
    [CheckBlockedTokens]
    [ApiController]
    [Route("api/v0")]
    [Consumes("application/json")]
    [Produces("application/json")]
    [Tags("Formulas API")]
    public sealed class FormulasApiController : FormulasApiControllerBase
    {
        /// <summary>
        /// Queried directly to load applications by external Guid together with their Directory,
        /// which the ownership checks dereference.
        /// </summary>
        private readonly ZaldeTecDatabaseContext _pixDbContext;

        /// <summary>
        /// The same localizer instance that is passed to the base; it is read only for the
        /// FormulaNotFoundDataset message in GetParsedFormula.
        /// </summary>
        private readonly IStringLocalizer<FormulasApiController> _localizerV1;
        private readonly IFormulasService _external_formulasService;
        private readonly UsersService _external_userService;
        /// <summary>
        /// Each endpoint that parses or inspects an application's data first calls InitializeAsync
        /// with the application's internal id. GetAllFormulasFunctions reads DataSource only after
        /// that call.
        /// </summary>
        private readonly IApplicationDataContainer _applicationDataContainer;
        private readonly IModifyExpressionService _modifyExpressionService;
        private readonly IGetExpressionService _getExpressionService;
        private readonly ILogger<FormulasApiController> _logger;

        private readonly IApplicationRepository _applicationRepository;
        private readonly IApplicationModifiedInfoService _applicationModifiedInfoService;
        /// <summary>
        /// Used only by CreateFormula, which asks for a serializable transaction if none is already
        /// active.
        /// </summary>
        private readonly ITransactionManager<ZaldeTecDatabaseContext> _transactionManager;
        private readonly IFormulaFieldsService _formulaFieldService;

        /// <summary>
        /// Its Enabled flag decides whether UpdateFormulaAsync invalidates the two caches below.
        /// </summary>
        private readonly MemoryCacheSettings _memoryCacheSettings;
        /// <summary>
        /// Named cache HandledExpressionListConfigs; UpdateFormulaAsync removes entries tagged with
        /// the application's internal id.
        /// </summary>
        private readonly ICacheService _handledExpressionListCache;
        /// <summary>
        /// Named cache HandledFormulaConfigs; it is invalidated by the same application-id tag as
        /// the expression list cache.
        /// </summary>
        private readonly ICacheService _handledFormulaConfigCache;
        /// <summary>
        /// Read-access check used by every endpoint here except the two function listings.
        /// </summary>
        private readonly IAccessCheckerFacade _accessCheckerFacade;

        /// <summary>
        /// Stores the dependencies. The cache settings are unwrapped from IOptions once, and both
        /// named caches are fetched from the provider once per controller instance, so all requests
        /// handled by this instance use the same cache objects.
        /// </summary>
        public FormulasApiController(ZaldeTecDatabaseContext db,
            IStringLocalizer<FormulasApiController> localizer,
            IStringLocalizer<SharedResource> localizerShared,
            IMapper mapper,
            ZaldeTec.Repositories.Interfaces.IReadOnlyFunctionsRepository functionsRepository,
            IFormulasService formulasService,
            UsersService usersService,
            IApplicationDataContainer applicationDataContainer,
            IModifyExpressionService modifyExpressionService,
            IGetExpressionService getExpressionService,
            ILogger<FormulasApiController> logger,
            IApplicationRepository appRepo,
            IApplicationModifiedInfoService appModifiedInfoService,
            ITransactionManager<ZaldeTecDatabaseContext> transactionManager,
            IFormulaFieldsService formulaFieldService,
            IOptions<MemoryCacheSettings> memoryCacheSettings,
            ICacheProvider cacheProvider,
            IAccessCheckerFacade accessCheckerFacade) :
            base(localizer, localizerShared, mapper, functionsRepository)
        {
            _pixDbContext = db;
            _localizerV1 = localizer;
            _external_formulasService = formulasService;
            _external_userService = usersService;
            _applicationDataContainer = applicationDataContainer;
            _modifyExpressionService = modifyExpressionService;
            _getExpressionService = getExpressionService;
            _logger = logger;
            _applicationRepository = appRepo;
            _applicationModifiedInfoService = appModifiedInfoService;
            _transactionManager = transactionManager;
            _formulaFieldService = formulaFieldService;
            _memoryCacheSettings = memoryCacheSettings.Value;
            _handledExpressionListCache = cacheProvider.GetCache("HandledExpressionListConfigs");
            _handledFormulaConfigCache = cacheProvider.GetCache("HandledFormulaConfigs");
            _accessCheckerFacade = accessCheckerFacade;
        }

        /// <summary>
        /// Получает список агрегационных функций.
        /// </summary>
        /// <response code="200">Запрос отработан успешно.</response>
        /// <response code="400">Возможные ошибки:
        /// - переданное значение dataType не найдено в списке доступных типов DataSetFieldDataType.
        /// </response> 
        [HttpGet("functions")]
        [ApiTypeDescription(ApiAccessType.Private)]
        [ProducesResponseType(typeof(DataBodyResponse<List<FunctionViewModel>>), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ZaldeTec.Core.Responses.ErrorResponse), StatusCodes.Status400BadRequest)]
        public ActionResult GetAggregationFunctions([FromQuery(Name = "field_data_type")] DataSetFieldDataType? dataType)
            => base.GetAggregationFunctions(dataType);

        /// <summary>
        /// Возвращает группированный список по категориям функций: агрегационные, обычные (математические и строковые)
        /// Уже применены правила по совместимости типов. В каждой категории все функции упорядочены по алфавиту.
        /// Также уже исключены служебные функции.
        /// Существует два варианта запроса:
        /// 1. С передачей id приложения. В этом случае в результат попадут не только функции, которые можно применить для типов полей,
        /// но и функции, работающие с внешними источниками данных (например, к таблицам в MSSQL).
        /// Именно для этого и служит данный параметр. Сам набор полей берётся из переданной id приложения.
        /// 2. Без передачи id приложения. В этом случае в результат попадут только функции, не зависящие от источника данных.
        /// </summary>
        [HttpGet("formulas/functions")]
        [ApiTypeDescription(ApiAccessType.Private)]
        [ProducesResponseType(typeof(DataBodyResponse<List<FunctionsGroupViewModel>>), StatusCodes.Status200OK)]
        public async Task<IActionResult> GetAllFormulasFunctions([FromQuery(Name = "applicationId")] Guid? applicationId, CancellationToken cToken)
        {
            // This default applies when no application id is given, or when the application has no
            // data source: only the source-independent functions are returned.
            var dataBaseSupport = DataBaseSupport.All;
            if (applicationId != null)
            {
                // An unknown application id yields 404 instead of falling back to the default
                // function set.
                var app = await _applicationRepository.GetAppOrDefaultAsync((Guid)applicationId, cToken);
                if (app == null)
                {
                    return ResponseHelper.ErrorResponse(LocalizerShared["ApplicationIsNotFound"], 404);
                }
                // The container is keyed by the internal id of the loaded application, not by the
                // Guid from the query, and must be initialized before DataSource is read.
                await _applicationDataContainer.InitializeAsync(app.Id, cToken);
                var currentDataSource = _applicationDataContainer.DataSource;
                if (currentDataSource != null)
                {
                    // Only PostgreSQL and ClickHouse sources add source-specific functions. Any other
                    // source type, or no source at all, gets the source-independent set.
                    dataBaseSupport = currentDataSource.DataSourceType switch
                    {
                        DataSourceType.PostgreSQL => DataBaseSupport.PostgreSql,
                        DataSourceType.Clickhouse => DataBaseSupport.Clickhouse,
                        _ => DataBaseSupport.All
                    };
                }
            }

            // Builds five groups in a fixed order: aggregation, math, string, additional
            // (non-aggregate) and date. The initial capacity of 5 matches that count, and each
            // group is filtered by the same database-support value.
            var result = new List<FunctionsGroupViewModel>(5)
            {
                new()
                {
                    // Functions whose logic lives in code only (FunctionType.No) are removed from
                    // the aggregation group before mapping.
                    Functions = Mapper.Map<IEnumerable<FunctionViewModel>>(FunctionsRepository
                        .GetGroupFunctions(FunctionsGroup.Aggregate, dataBaseSupport)
                        .Where(f => f.FunctionType != FunctionType.No)),
                    GroupTitle = Localizer["AggregationFunctionsTitle"]
                },
                new()
                {
                    Functions = Mapper.Map<IEnumerable<FunctionViewModel>>(FunctionsRepository
                        .GetGroupFunctions(FunctionsGroup.GeneralMathFunctions, dataBaseSupport)),
                    GroupTitle = Localizer["GeneralMathFunctionsTitle"]
                },
                new()
                {
                    Functions = Mapper.Map<IEnumerable<FunctionViewModel>>(FunctionsRepository
                        .GetGroupFunctions(FunctionsGroup.GeneralStringFunctions, dataBaseSupport)),
                    GroupTitle = Localizer["GeneralStringFunctionsTitle"]
                },
                new()
                {
                    Functions = Mapper.Map<IEnumerable<FunctionViewModel>>(FunctionsRepository
                        .GetGroupFunctions(FunctionsGroup.NonAggregate, dataBaseSupport)),
                    GroupTitle = Localizer["AdditionalFunctionsTitle"]
                },
                new() 
                {
                    Functions = Mapper.Map<IEnumerable<FunctionViewModel>>(FunctionsRepository
                        .GetGroupFunctions(FunctionsGroup.GeneralDateFunctions, dataBaseSupport)),
                    GroupTitle = Localizer["GeneralDateFunctionsTitle"]
                }
            };

            // сначала отсортируем в каждой группе функции по алфавиту
            result.ForEach(group =>
            {
                // OrderBy stays a lazy sequence ordered by the Function property. It is first
                // enumerated by the Any() check below and again when the response is serialized.
                group.Functions = group.Functions.OrderBy(function => function.Function);
            });

            // Groups left empty for the chosen database support are dropped from the response
            // instead of being returned with an empty function list.
            return Ok(DataBodyResponse.Create(result.Where(w => w.Functions.Any())));
        }

        /// <summary>
        /// Получает список доступных формул приложения пользователя.
        /// </summary>
        /// <param name="applicationId">Идентификатор приложения</param>
        /// <response code="200">Запрос отработан успешно.</response>
        /// <response code="400">Возможные ошибки:
        /// - пустой параметр applicationId.
        /// </response> 
        /// <response code="403">Доступ запрещён. Для исправления необходимо предоставить доступ пользователю к приложению.</response>
        [HttpGet("formulas")]
        [TicketUser]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        [ProducesResponseType(typeof(IEnumerable<FormulaWithIdViewModel>), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ZaldeTec.Core.Responses.ErrorResponse), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ZaldeTec.Core.Responses.ErrorResponse), StatusCodes.Status403Forbidden)]
        public async Task<IActionResult> GetApplicationFormulas([FromQuery(Name = "application_id")] Guid applicationId)
        {
            // A missing application_id binds to Guid.Empty on this non-nullable parameter, so it
            // is reported as a required parameter.
            if (applicationId == Guid.Empty)
            {
                return ResponseHelper.ErrorResponse(Localizer["ParameterIsRequired", "applicationId"].ToString());
            }

            // Looked up by external Guid; the entity's internal Id is then used for the access
            // check and for the filter below.
            var application = await _applicationRepository.GetAppOrDefaultAsync(applicationId);
            if (application == null)
            {
                return ResponseHelper.ErrorResponse(LocalizerShared["ApplicationIsNotFound"], 404);
            }

            // Only read access is needed to list formulas; unlike the modifying endpoints,
            // directory ownership is not checked.
            if (!await _accessCheckerFacade.CheckAsync<Application, int>(application.Id, AllowOperationType.Read))
            {
                return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), 403);
            }

            // Filters only by the internal application id, so every public formula of the
            // application is requested.
            var getFormulaResult = await _getExpressionService.GetPublicFormulasAsync(
                new ExpressionApplicationReferenceRepositoryFilter
                {
                    ApplicationId = new()
                    {
                        Equal = application.Id,
                    }
                });

            List<FormulaWithIdViewModel> formulas;
            // NotFound and Exception get their own branches. Any other status, including Success,
            // is treated as carrying a result list.
            switch (getFormulaResult.Status)
            {
                default:
                    // Maps each repository record to the view model, exposing the expression id
                    // (not the reference id) as Id.
                    formulas = getFormulaResult.Result.Select(s => new FormulaWithIdViewModel
                    {
                        Id = s.ExpressionId,
                        Formula = s.FormulaText,
                        Title = s.Title,
                        IsSqlMode = s.IsSqlMode,
                    }).ToList();

                    // Sorted by title with the default string comparer before being returned.
                    return Ok(formulas.OrderBy(x => x.Title));
                case StatusOperation.NotFound:
                    // No formulas is not an error: the client gets an empty list with 200.
                    return Ok(new List<FormulaWithIdViewModel>());
                case StatusOperation.Exception:
                    // Service failures surface as 400 carrying the exception's own message.
                    return BadRequest(new ZaldeTec.Core.Responses.ErrorResponse($"{getFormulaResult.Exception.Message}"));
            }
        }

        /// <summary>
        /// Регистрирует формулу в приложении.
        /// </summary>
        /// <param name="formulaModel">Данные запроса</param>
        /// <response code="200">Запрос отработан успешно.</response>
        /// <response code="400">Возможные ошибки:
        /// - одно из входных значений не заполнено;
        /// - введена неизвестная функция;
        /// - задана неправильная формула;
        /// - в формуле используются данные из компонентов, не принадлежащих приложению;
        /// - формула уже существует в приложении;
        /// - неизвестный тип формулы;
        /// - блокировка по спящей сессии.
        /// </response> 
        /// <response code="403">Доступ запрещён. Для исправления необходимо предоставить доступ пользователю к приложению.</response>
        [HttpPost("formula")]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        [ProducesResponseType(typeof(ZaldeTec.Core.Responses.SuccessResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ZaldeTec.Core.Responses.ErrorResponse), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ZaldeTec.Core.Responses.ErrorResponse), StatusCodes.Status403Forbidden)]
        [TraceEventsCollecting]
        public async Task<IActionResult> CreateFormula(FormulaViewModel formulaModel, CancellationToken cToken)
        {
            // Includes Directory because the ownership check below reads its type and owner.
            var application = await _pixDbContext.Applications.Include(a => a.Directory).FirstOrDefaultAsync(a => a.ExternalId == formulaModel.ApplicationId, cToken);
            if (application == null)
            {
                return ResponseHelper.ErrorResponse(LocalizerShared["ApplicationIsNotFound"], 404);
            }

            var userId = await _external_userService.GetCurrentUserIdAsync(cToken);

            // Creation needs read access, and the application must also be in a personal directory
            // whose owner is the current user. An application in any other directory type is
            // refused with 403 even when read access is granted.
            if (!await _accessCheckerFacade.CheckAsync<Application, int>(application.Id, AllowOperationType.Read, cToken)
                || application.Directory.DirectoryType != DirectoryType.Personal || application.Directory.OwnerId != userId)
            {
                return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), 403);
            }

            // Initialized with the internal id before GetParsedFormula runs, the same order the
            // update endpoint uses.
            await _applicationDataContainer.InitializeAsync(application.Id, cToken);

            try
            {
                // Parsing validates the formula; any error response returns before a transaction
                // is opened or the database is touched.
                var (error_, _) = await GetParsedFormula(formulaModel);

                if (error_ != null)
                {
                    return error_;
                }

                // Serializable isolation covers both the duplicate-title lookup and the insert, so
                // two concurrent creates cannot both pass the lookup. The null check before the
                // commit means no commit is issued here when the manager returns no new
                // transaction. Early returns below dispose the transaction without committing it.
                await using var transaction = await _transactionManager.BeginTransactionIfNotExistsAsync(IsolationLevel.Serializable, cToken);

                // The title comparison ignores case within the same application; for example,
                // creating "Sales" conflicts with an existing "sales".
                var getFormulaResult = await _getExpressionService.GetPublicFormulasAsync(new ExpressionApplicationReferenceRepositoryFilter
                {
                    Title = new()
                    {
                        EqualsIgnoreCase = formulaModel.Title,
                    },
                    ApplicationId = new()
                    {
                        Equal = application.Id,
                    }
                });

                // Success here means a formula with that title already exists; NotFound falls
                // through to creation.
                switch (getFormulaResult.Status)
                {
                    case StatusOperation.Success:
                        return BadRequest(new ZaldeTec.Core.Responses.ErrorResponse(Localizer["FormulaAlreadyExist", formulaModel.Title].ToString()));
                    case StatusOperation.Exception:
                        return BadRequest(new ZaldeTec.Core.Responses.ErrorResponse($"{getFormulaResult.Exception.Message}"));
                }

                // Stored as a public, non-variable expression holding the raw formula text sent by
                // the client.
                var createResult = await _modifyExpressionService.CreatePublicExpressionAsync(new PublicExpressionServiceModel
                {
                    ApplicationId = application.Id,
                    IsSqlMode = formulaModel.IsSqlMode,
                    FormulaText = formulaModel.Formula,
                    Title = formulaModel.Title,
                    IsVariable = false
                }, cToken);

                if (createResult.Status == StatusOperation.Exception)
                {
                    return BadRequest(new ZaldeTec.Core.Responses.ErrorResponse($"{createResult.Exception.Message}"));
                }

                // Passes null as the user argument, whereas update and delete pass the current
                // user id.
                await _applicationModifiedInfoService.TryUpdateApplicationModifiedInfoAsync(application.Id, null);

                // The commit happens only after both the create and the modified-info update have
                // run.
                if (transaction != null)
                {
                    await transaction.CommitAsync(cToken);
                }

                // The response carries the new expression's id.
                return Ok(new ZaldeTec.Core.Responses.SuccessResponse(Localizer["FormulaCreated"].ToString(), id: createResult.Result.ExpressionId));
            }
            catch (TokenMissingException ex) when (ex.Action == ActionReceiveToken.Redirect)
            {
                // Only the Redirect action is caught; other TokenMissingException actions
                // propagate out of this endpoint. RedirectPreserveMethod keeps the POST method and
                // body, and the callback link points back to this route together with the
                // exception's memory key.
                _logger.LogTrace("Redirect to get TGS for external service.");
                return RedirectPreserveMethod($"/api/v0/create-token-to-external-resource?callbackLink=/api/v0/formula&memoryKey={ex.MemoryKey}");
            }
        }

        /// <summary>
        /// Обновляет формулу в приложении.
        /// </summary>
        /// <param name="expressionId">Идентификатор формулы</param>
        /// <param name="formulaModel">Данные запроса</param>
        /// <response code="200">Запрос отработан успешно.</response>
        /// <response code="400">Возможные ошибки:
        /// - одно из входных значений не заполнено;
        /// - введена неизвестная функция;
        /// - задана неправильная формула;
        /// - в формуле используются данные из компонентов, не принадлежащих приложению;
        /// - формула с таким именем уже существует в приложении;
        /// - неизвестный тип формулы;
        /// - блокировка по спящей сессии.
        /// </response> 
        /// <response code="403">Доступ запрещён. Для исправления необходимо предоставить доступ пользователю к приложению.</response>
        /// <response code="404">Формулы не существует.</response> 
        [HttpPut("formula/{expressionId}")]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        [ProducesResponseType(typeof(ZaldeTec.Core.Responses.SuccessResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ZaldeTec.Core.Responses.ErrorResponse), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ZaldeTec.Core.Responses.ErrorResponse), StatusCodes.Status404NotFound)]
        [ProducesResponseType(typeof(ZaldeTec.Core.Responses.ErrorResponse), StatusCodes.Status403Forbidden)]
        [TraceEventsCollecting]
        public async Task<IActionResult> UpdateFormulaAsync(int expressionId, FormulaViewModel formulaModel, CancellationToken cToken)
        {

            // The application comes from the request body's ApplicationId; later it must match the
            // application that owns the formula being edited.
            var application = await _pixDbContext.Applications.Include(a => a.Directory).FirstOrDefaultAsync(a => a.ExternalId == formulaModel.ApplicationId);
            if (application == null)
            {
                return ResponseHelper.ErrorResponse(LocalizerShared["ApplicationIsNotFound"], 404);
            }

            var userId = await _external_userService.GetCurrentUserIdAsync(cToken);

            // Same rule as creation: read access plus a personal directory owned by the current
            // user; otherwise 403.
            if (!await _accessCheckerFacade.CheckAsync<Application, int>(application.Id, AllowOperationType.Read, cToken)
                || application.Directory.DirectoryType != DirectoryType.Personal || application.Directory.OwnerId != userId)
            {
                return new JsonResult(new ZaldeTec.Core.Responses.ErrorResponse(LocalizerShared["AccessDenied"].ToString())) { StatusCode = 403 };
            }

            await _applicationDataContainer.InitializeAsync(application.Id, cToken);

            try
            {
                // The cycle check runs before parsing and is keyed by the title plus a suffix; for
                // example, title "Margin" is checked as "Margin_public_formula". A detected cycle
                // returns 400, with the formula text wrapped in the exception.
                if (_external_formulasService.CheckCycleReferenceForUpdateReferenceFormulaAndVariable(formulaModel.Title + "_public_formula", formulaModel.Formula))
                {
                    var error = new FormulaParsingCycleReferenceDetectException(new List<string> { formulaModel.Formula });
                    return BadRequest(new ZaldeTec.Core.Responses.ErrorResponse(error.Message));
                }

                // Parse errors return here, before the stored formula is loaded.
                var (error_, sqlFormula) = await GetParsedFormula(formulaModel);
                if (error_ != null)
                {
                    return error_;
                }

                // Loads the stored formula by expression id alone, with no application filter;
                // ownership is compared right after.
                var getSourceFormulaResult = await _getExpressionService.GetPublicFormulasAsync(new ExpressionApplicationReferenceRepositoryFilter
                {
                    ExpressionId = new()
                    {
                        Equal = expressionId,
                    },
                });

                // A placeholder that is replaced on Success; the NotFound and Exception branches
                // return early.
                var sourceFormula = new ExpressionApplicationReferenceRepositoryModel();
                switch (getSourceFormulaResult.Status)
                {
                    case StatusOperation.Success:
                        // First() takes the first record if several references share the
                        // expression id.
                        sourceFormula = getSourceFormulaResult.Result.First();
                        break;
                    case StatusOperation.NotFound:
                        return ResponseHelper.ErrorResponse(Localizer["FormulaNotFound", formulaModel.Title].ToString(), 404);
                    case StatusOperation.Exception:
                        return BadRequest(new ZaldeTec.Core.Responses.ErrorResponse($"{getSourceFormulaResult.Exception.Message}"));
                }

                // Blocks moving a formula between applications: the body's ApplicationId must
                // resolve to the application that already owns the formula.
                if (sourceFormula.ApplicationId != application.Id)
                {
                    return BadRequest(new ZaldeTec.Core.Responses.ErrorResponse(Localizer["InvalidInputValue", "application_id"].ToString()));
                }

                // The duplicate-title lookup runs only when the title differs from the stored one.
                // It then rejects any title in the same application that matches
                // case-insensitively.
                if (sourceFormula.Title != formulaModel.Title)
                {
                    var existFormulaResult = await _getExpressionService.GetPublicFormulasAsync(new ExpressionApplicationReferenceRepositoryFilter
                    {
                        Title = new()
                        {
                            EqualsIgnoreCase = formulaModel.Title,
                        },
                        ApplicationId = new()
                        {
                            Equal = application.Id,
                        }
                        
                    });

                    switch (existFormulaResult.Status)
                    {
                        case StatusOperation.Success:
                            return BadRequest(new ZaldeTec.Core.Responses.ErrorResponse(Localizer["FormulaAlreadyExist", formulaModel.Title].ToString()));
                        case StatusOperation.Exception:
                            return BadRequest(new ZaldeTec.Core.Responses.ErrorResponse($"{existFormulaResult.Exception.Message}"));
                    }
                }

                // Sends the new values together with a snapshot of the stored record. IsVariable
                // and the reference id always come from the stored record, so the request body
                // cannot change them.
                var data = await _modifyExpressionService.UpdatePublicExpressionsAsync(new PublicExpressionServiceModel
                {
                    Title = formulaModel.Title,
                    IsSqlMode = formulaModel.IsSqlMode,
                    ApplicationId = application.Id,
                    FormulaText = formulaModel.Formula,
                    ExpressionPublicReferenceId = sourceFormula.Id,
                    ExpressionId = expressionId,
                    IsVariable = sourceFormula.IsVariable
                }, new PublicExpressionServiceModel
                {
                    Title = sourceFormula.Title,
                    IsSqlMode = sourceFormula.IsSqlMode,
                    ApplicationId = sourceFormula.ApplicationId,
                    FormulaText = sourceFormula.FormulaText,
                    ExpressionPublicReferenceId = sourceFormula.Id,
                    ExpressionId = sourceFormula.ExpressionId,
                    IsVariable = sourceFormula.IsVariable
                });

                if (data.Status == StatusOperation.Exception)
                {
                    return BadRequest(new ZaldeTec.Core.Responses.ErrorResponse($"{data.Exception.Message}"));
                }

                // Both caches are invalidated only when caching is enabled. Entries tagged with
                // this application's internal id are removed from each one.
                if (_memoryCacheSettings.Enabled)
                {
                    await _handledExpressionListCache.RemoveByTagAsync(new[] { application.Id.ToString() }, cToken);

                    await _handledFormulaConfigCache.RemoveByTagAsync(new[] { application.Id.ToString() }, cToken);
                }

                // Records the current user as the modifier of the application.
                await _applicationModifiedInfoService.TryUpdateApplicationModifiedInfoAsync(application.Id, userId, cToken);

                // Returns the public reference id, whereas CreateFormula returns the expression
                // id.
                return Ok(new ZaldeTec.Core.Responses.SuccessResponse(Localizer["FormulaWasEditedSuccessfully"].ToString(), id: data.Result.ExpressionPublicReferenceId));
            }
            catch (TokenMissingException ex) when (ex.Action == ActionReceiveToken.Redirect)
            {
                // Same redirect as in creation, but the callback link includes the expression id
                // so the retried PUT reaches this formula.
                _logger.LogTrace("Redirect to get TGS for external service.");
                return RedirectPreserveMethod($"/api/v0/create-token-to-external-resource?callbackLink=/api/v0/formula/{expressionId}&memoryKey={ex.MemoryKey}");
            }
            catch (Exception ex)
            {
                // Any other exception ends up here, including a TokenMissingException whose action
                // is not Redirect, and becomes an error response with its message.
                return ResponseHelper.ErrorResponse(ex.Message);
            }
        }

        /// <summary>
        /// Удаляет формулу по id.
        /// </summary>
        /// <param name="id">Идентификатор формулы</param>
        /// <response code="200">Запрос отработан успешно.</response>
        /// <response code="403">Доступ запрещён. Для исправления необходимо предоставить доступ пользователю к приложению.</response>
        /// <response code="404">Формулы не существует.</response> 
        [HttpDelete("formula/{id}")]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        [ProducesResponseType(typeof(ZaldeTec.Core.Responses.SuccessResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ZaldeTec.Core.Responses.ErrorResponse), StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(ZaldeTec.Core.Responses.ErrorResponse), StatusCodes.Status404NotFound)]
        public async Task<IActionResult> DeleteFormula(int id)
        {
            // The route carries only the expression id, so the formula is loaded first; its
            // ApplicationId decides whose ownership is checked.
            var getSourceFormulaResult = await _getExpressionService.GetPublicFormulasAsync(new ExpressionApplicationReferenceRepositoryFilter
            {
                ExpressionId = new()
                {
                    Equal = id,
                },
            });

            // A placeholder that is replaced on Success; the other handled statuses return early.
            var sourceFormula = new ExpressionApplicationReferenceRepositoryModel();
            switch (getSourceFormulaResult.Status)
            {
                case StatusOperation.Success:
                    sourceFormula = getSourceFormulaResult.Result.First();
                    break;
                case StatusOperation.NotFound:
                    return ResponseHelper.ErrorResponse(Localizer["FormulaNotFound", id].ToString(), 404);
                case StatusOperation.Exception:
                    return BadRequest(new ZaldeTec.Core.Responses.ErrorResponse($"{getSourceFormulaResult.Exception.Message}"));
            }

            // Looked up by the internal id taken from the formula record, with Directory included
            // for the ownership check.
            var application = await _pixDbContext.Applications.Include(a => a.Directory).FirstOrDefaultAsync(a => a.Id == sourceFormula.ApplicationId);
            var userId = await _external_userService.GetCurrentUserIdAsync();
            // Deletion follows the same rule as create and update: read access plus a personal
            // directory owned by the caller.
            if (!await _accessCheckerFacade.CheckAsync<Application, int>(application.Id, AllowOperationType.Read) ||
              application.Directory.DirectoryType != DirectoryType.Personal ||
              application.Directory.OwnerId != userId)
            {
                return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), 403);
            }

            // The service result is turned into the HTTP reply by ResponseHelper.CreateResponse,
            // together with the localized success message.
            var operationResult = await _modifyExpressionService.DeletePublicExpressionAsync(id);

            await _applicationModifiedInfoService.TryUpdateApplicationModifiedInfoAsync(application.Id, userId);
            return ResponseHelper.CreateResponse(operationResult, Localizer["FormulaWasDeleted"].ToString());
        }

        /// <summary>
        /// Validates a formula against its application and returns either an error result or the
        /// formula text rewritten with ids, never both. SQL-mode formulas go through
        /// GetFormulaSqlWithIdsAsync. Other formulas are parsed into an expression list first and
        /// then rewritten by the field service. Known parser exceptions become 404 responses,
        /// unknown ones become 400, and TokenMissingException is rethrown to the calling endpoint.
        /// </summary>
        private async Task<(IActionResult error, string sqlFormula)> GetParsedFormula(FormulaViewModel formulaModel)
        {
            // Reads the application again by external Guid, so this method works from the request
            // model alone.
            var application = await _pixDbContext.Applications.FirstOrDefaultAsync(x => x.ExternalId == formulaModel.ApplicationId);

            if (application == null)
            {
                // The tuple's second item is null whenever the first holds an error.
                return (ResponseHelper.ErrorResponse(LocalizerShared["ApplicationIsNotFound"], 404), null);
            }

            try
            {
                // Only an explicit true selects SQL mode; anything else takes the expression path.
                if (formulaModel.IsSqlMode == true)
                {
                    string sql = _external_formulasService.GetFormulaSqlWithIdsAsync(formulaModel.Formula, application.Id);

                    return (null, sql);
                }
                else
                {
                    // Parses the formula first, so invalid input throws into the catch blocks
                    // below before any rewriting.
                    _external_formulasService.GetExpressionListWithNewMethod(formulaModel.Formula, application.Id, new DataConfigAdditional());

                    string refactorFormula = _formulaFieldService.GetFormulaWithIds(formulaModel.Formula, application.Id, false);
                    return (null, refactorFormula);
                }
            }
            catch (FieldNotFoundException ex)
            {
                // Reference errors, such as an unknown field, formula or dataset, or a formula in
                // the other mode, each map to a 404 with a localized message naming the missing
                // item.
                return (ResponseHelper.ErrorResponse(Localizer["FieldNotFound", ex.NotFoundField], 404), null);
            }
            catch (FormulaNotFoundException ex)
            {
                return (ResponseHelper.ErrorResponse(Localizer["FormulaNotFound", ex.FormulaName], 404), null);
            }
            catch (FormulaDifferentModeException)
            {
                return (ResponseHelper.ErrorResponse(Localizer["FormulaDifferentMode"], 404), null);
			}
			catch (FormulaNotFoundDatasetException ex)
			{
				return (ResponseHelper.ErrorResponse(_localizerV1["FormulaNotFoundDataset", ex.EntitySource], 404), null);
			}
			catch (TokenMissingException)
            {
                // Rethrown so the endpoint's filtered catch can redirect; without this the generic
                // catch below would turn it into a 400.
                throw;
            }
            catch (Exception ex)
            {
                // Any other parser failure becomes a 400 carrying the raw exception message.
                return (BadRequest(new ZaldeTec.Core.Responses.ErrorResponse(ex.Message)), null);
            }
        }


        /// <summary>
        /// Hidden from the API explorer. It parses a raw formula string for an application and
        /// returns the syntax tree as a PlantUML text download named formula.plantuml. It checks
        /// read access only, not directory ownership.
        /// </summary>
        [HttpPost("testformula/{appId}")]
        [ApiTypeDescription(ApiAccessType.Private)]
        [ApiExplorerSettings(IgnoreApi = true)]
        public async Task<IActionResult> TestFormulaAsync([FromBody] string input, [FromRoute] Guid appId, CancellationToken cToken)
        {
            var application = await _applicationRepository.GetAppOrDefaultAsync(appId, cToken);

            if (application == null)
            {
                return ResponseHelper.ErrorResponse(LocalizerShared["ApplicationIsNotFound"], 404);
            }

            if (!await _accessCheckerFacade.CheckAsync<Application, int>(application.Id, AllowOperationType.Read, cToken))
            {
                return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), 403);
            }

            // Initialized before building the tree, since the field lookups in the type visitor
            // belong to this application.
            await _applicationDataContainer.InitializeAsync(application.Id, cToken);
            var generator = new FormulaGenerator(Localizer, null, null);
            IASTNode node = null;

            try
            {
                // The type visitor receives a callback that looks a field up through GetField for
                // this application and casts the field's DataType to ASTNodeType. The two
                // dictionaries are created empty for each request.
                node = generator.GetTree(input,
                  typeVisitor: new TypeFormulaVisitor((s, d) => (ASTNodeType)_external_formulasService.GetField(s, d, application.Id).DataType,
                      new Dictionary<string, string>(), new Dictionary<string, string>(), null));
            }
            catch (FormulaNotFoundEntityException ex)
            {
                // This branch returns a plain JSON string instead of an ErrorResponse body, built
                // from the two parts of the exception's Entity tuple.
                return new JsonResult($"Набор '{ex.Entity.Item1}'[{ex.Entity.Item2}] не найден в приложении") { StatusCode = 400 };
            }
            catch (FormulaSyntaxException ex)
            {
                // When the exception carries the source formula, it prefixes the message; for
                // example, a source "x +" gives "x + = " followed by the message.
                return ex.SourceFormula != null ? new JsonResult(new ZaldeTec.Core.Responses.ErrorResponse($"{ex.SourceFormula} = {ex.Message}")) { StatusCode = 400 } :
                    new JsonResult(new ZaldeTec.Core.Responses.ErrorResponse($"{ex.Message}")) { StatusCode = 400 };
            }
            catch (Exception ex)
            {
                // Any other parsing failure is also reported as 400 with the raw exception
                // message.
                return new JsonResult(new ZaldeTec.Core.Responses.ErrorResponse($"{ex.Message}")) { StatusCode = 400 };
            }

            // The visitor walks the tree through Access, and GetPlantUMLString then renders what
            // it collected along with the original input.
            var t = new PlantUMLASTVisitor();
            node.Access(t);

            // The text is encoded as UTF-8 into a MemoryStream and served as text/plain.
            // FileStreamResult disposes the stream after writing it to the response.
            var result = new FileStreamResult(new MemoryStream(Encoding.UTF8.GetBytes(t.GetPlantUMLString(input))), new MediaTypeHeaderValue("text/plain"))
            {
                FileDownloadName = "formula.plantuml"
            };

            return result;
        }
    }
}
