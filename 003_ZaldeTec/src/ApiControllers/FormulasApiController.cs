/*
 * Serves the formula endpoints under api/v0 from one bearer-authenticated JSON controller. It
 * lists the available functions, lists an application's formulas, and creates, updates and deletes
 * formulas; a hidden endpoint renders a formula's parse tree as PlantUML text. Create, update and
 * delete follow the same gate. The application is loaded with its directory, the caller must have
 * read access, and the directory must be personal and owned by the caller. Create and update then
 * prepare the application data container, call GetParsedFormula to validate the text and get its
 * id-based form, and persist both forms. A TokenMissingException with a Redirect action becomes a
 * method-preserving redirect to the token endpoint, with the same route as the callback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Net.Http.Headers;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.Function;
using ZaldeTec.Core.Infrastructure.Attributes;
using ZaldeTec.Core.Infrastructure.Constants.Function;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Responses;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;
using ZaldeTec.Formulas.AST;
using ZaldeTec.Formulas.Exceptions;
using ZaldeTec.Formulas.Generators;
using ZaldeTec.Formulas.Lexer;
using ZaldeTec.Formulas.Visitors;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Middlewares;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.SerializationTypes.Responses.Common;
using ZaldeTec.Services;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.ResourceServices;
using ZaldeTec.ViewModels.Formula;
using ZaldeTec.Helpers;
using System.Transactions;
using ZaldeTec.UserAuth;
using Microsoft.AspNetCore.Authorization;
using ZaldeTec.DatabaseContext;

namespace ZaldeTec.ApiControllers
{
    /// <summary>
    /// The class-level attributes apply to every action below: JSON in and out, the Bearer
    /// authentication scheme, the CheckBlockedTokens filter and the api/v0 route prefix.
    /// </summary>
    [ApiController]
    [Consumes("application/json")]
    [Produces("application/json")]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [CheckBlockedTokens]
    [Route("api/v0")]
    [Tags("Formulas API")]
    public sealed class FormulasApiController : ControllerBase
    {
        /// <summary>
        /// Used directly for queries and saves. UpdateFormula relies on its change tracking to
        /// write the entities it modifies inside ForEachAsync in one SaveChangesAsync call.
        /// </summary>
        private readonly ZaldeTecDatabaseContext _db;
        /// <summary>
        /// Localizer for messages specific to this controller, such as FormulaNotFound and
        /// FormulaAlreadyExist.
        /// </summary>
        private readonly IStringLocalizer<FormulasApiController> _localizer;
        /// <summary>
        /// Localizer for messages shared with other controllers, such as AccessDenied and
        /// ApplicationIsNotFound.
        /// </summary>
        private readonly IStringLocalizer<SharedResource> _localizerShared;
        private readonly IMapper _mapper;
        /// <summary>
        /// Read-only source of the function catalogue, queried by group and optionally narrowed by
        /// field data type or database support.
        /// </summary>
        private readonly IReadOnlyFunctionsRepository _functionsRepository;
        /// <summary>
        /// Does the formula work: cycle-reference checks, parsing, the conversion of titles to ids,
        /// and the field and variable lookups used by TestFormula.
        /// </summary>
        private readonly IFormulasService _formulasService;
        /// <summary>
        /// Answers whether the current user may perform an operation on a resource; every access
        /// check here asks for Read on the application.
        /// </summary>
        private readonly ResourceServiceProxy _resourceService;
        /// <summary>
        /// Turns the identity name into a user id, which is compared with the directory's OwnerId.
        /// </summary>
        private readonly UsersService _usersService;
        /// <summary>
        /// Supplies the application's data source and the warehouse handler and connectivity check
        /// that are passed into expression parsing.
        /// </summary>
        private readonly DataSetsService _dataSetsService;
        /// <summary>
        /// Initialized for an application before its formula is parsed in CreateFormula and
        /// UpdateFormula.
        /// </summary>
        private readonly IApplicationDataContainer _applicationDataContainer;
        private readonly ILogger<FormulasApiController> _logger;
        /// <summary>
        /// Records that an application changed after a formula is created, updated or deleted.
        /// </summary>
        private readonly IApplicationModifiedInfoService _appModifiedInfoService;

        public FormulasApiController(ZaldeTecDatabaseContext db,
                                    IStringLocalizer<FormulasApiController> localizer,
                                    IFormulasService formulasService,
									ResourceServiceProxy resourceService,
                                    UsersService usersService,
                                    IStringLocalizer<SharedResource> localizerShared,
                                    IMapper mapper, 
                                    IReadOnlyFunctionsRepository functionsRepository,
                                    DataSetsService dataSetsService,
                                    IApplicationDataContainer applicationDataContainer,
                                    ILogger<FormulasApiController> logger,
                                    IApplicationModifiedInfoService appModifiedInfoService)
        {
            _db = db;
            _localizer = localizer;
            _formulasService = formulasService;
            _resourceService = resourceService;
            _usersService = usersService;
            _localizerShared = localizerShared;
            _mapper = mapper;
            _functionsRepository = functionsRepository;
            _dataSetsService=dataSetsService;
            _applicationDataContainer=applicationDataContainer;
            _logger=logger;
            _appModifiedInfoService=appModifiedInfoService;
        }

        /// <summary>
        /// Without a data type, returns the whole aggregation group. With a data type, returns only
        /// the aggregation functions for that type, and an empty result is treated as bad input
        /// rather than an empty list.
        /// </summary>
        [HttpGet("functions")]
        [ProducesResponseType(typeof(DataBodyResponse<List<FunctionViewModel>>), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        public ActionResult GetAggregationFunctions([FromQuery(Name = "field_data_type")] DataSetFieldDataType? dataType)
        {
            // A missing field_data_type query value binds to null and selects the unfiltered
            // branch.
            if (dataType == null)
            {
                return Ok(DataBodyResponse.Create(_mapper.Map<List<FunctionViewModel>>(
                    _functionsRepository.GetGroupFunctions(
                        FunctionsGroup.Aggregation))));
            }

            var functions = _functionsRepository.GetGroupFunctions(FunctionsGroup.Aggregation, dataType.Value).ToArray();
            // For example, a data type with no aggregation functions yields a 400 whose
            // InvalidInputValue message names that type.
            if (functions.Length == 0)
            {
                return BadRequest(new ErrorResponse(_localizer["InvalidInputValue", dataType].ToString()));
            }

            return Ok(DataBodyResponse.Create(_mapper.Map<List<FunctionViewModel>>(functions)));
        }

        /// <summary>
        /// Builds four titled function groups (aggregation, general math, general string,
        /// additional) filtered by the database support of the application's data source.
        /// </summary>
        [HttpGet("formulas/functions")]
        [ProducesResponseType(typeof(DataBodyResponse<List<FunctionsGroupViewModel>>), 200)]
        public async Task<ActionResult> GetAllFormulasFunctions([FromQuery(Name = "applicationId")] int? applicationId, CancellationToken cancellationToken)
        {
            // Abstract is the fallback: it stays when no applicationId is given, when no data
            // source is found, or when the source is anything other than Clickhouse.
            var dataBaseSupport = DataBaseSupport.Abstract;

            if (applicationId != null)
            {
                var dataSourceDb = await _dataSetsService.GetApplicationDataSourceAsync(applicationId.Value, cancellationToken);
                if (dataSourceDb != null)
                {
                    // Only a Clickhouse data source switches the filter to Clickhouse-specific
                    // support; every other source type maps back to Abstract.
                    dataBaseSupport = dataSourceDb.DataSourceType == DataSourceType.Clickhouse ? DataBaseSupport.Clickhouse : DataBaseSupport.Abstract;
                }
            }

            var functionsGroups = new List<FunctionsGroupViewModel>
            {
                new()
                {
                    // Only the aggregation group excludes entries whose FunctionType is Default;
                    // the other three groups take everything the repository returns.
                    Functions = _mapper.Map<IEnumerable<FunctionViewModel>>(_functionsRepository
                        .GetGroupFunctions(FunctionsGroup.Aggregation, dataBaseSupport)
                        .Where(f => f.FunctionType != FunctionType.Default)),
                    GroupTitle = _localizer["AggregationFunctionsTitle"]
                },
                new()
                {
                    Functions = _mapper.Map<IEnumerable<FunctionViewModel>>(_functionsRepository
                        .GetGroupFunctions(FunctionsGroup.GeneralMath, dataBaseSupport)),
                    GroupTitle = _localizer["GeneralMathFunctionsTitle"]
                },
                new()
                {
                    Functions = _mapper.Map<IEnumerable<FunctionViewModel>>(_functionsRepository
                        .GetGroupFunctions(FunctionsGroup.GeneralString, dataBaseSupport)),
                    GroupTitle = _localizer["GeneralStringFunctionsTitle"]
                },
                new()
                {
                    Functions = _mapper.Map<IEnumerable<FunctionViewModel>>(_functionsRepository
                        .GetGroupFunctions(FunctionsGroup.Additional, dataBaseSupport)),
                    GroupTitle = _localizer["AdditionalFunctionsTitle"]
                },
            };

            //Сортировка по алфавиту для каждой группы
            functionsGroups.ForEach(@group =>
            {
                // OrderBy is deferred, so each group's sequence is sorted by function name when
                // the response is serialized.
                group.Functions = group.Functions.OrderBy(function => function.Function);
            });

            return Ok(DataBodyResponse.Create(functionsGroups));
        }

        /// <summary>
        /// Получить спиок формул по идентификатору приложения
        /// </summary>
        [HttpGet("formulas")]
        [TicketUser]
        [ProducesResponseType(typeof(IEnumerable<FormulaResponse>), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        public async Task<IActionResult> GetApplicationFormulas([FromQuery(Name = "application_id")] int applicationId)
        {
            // application_id is a non-nullable int, so a missing query value binds as 0 and is
            // reported as a missing required parameter.
            if (applicationId == 0)
            {
                return ResponseHelper.ErrorResponse(_localizer["ParameterIsRequired", "applicationId"].ToString());
            }

            // The read check runs before any formula is loaded; a caller without access gets a 403
            // and no data.
            if (!await _resourceService.IsResourceAccessible(this.User, ResourceType.Application, applicationId.ToString(), ZaldeTecOperations.Read))
            {
                return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), StatusCodes.Status403Forbidden);
            }

            // The query is read-only, so AsNoTracking avoids attaching the rows to the context.
            var formulas = await _db.ApplicationFormulas
                                        .Where(x => x.ApplicationId == applicationId)
                                        .AsNoTracking()
                                        .ToListAsync();

            var model = _mapper.Map<List<FormulaResponse>>(formulas);
            // Sorting happens after mapping, so the order follows FormulaResponse.Title.
            return Ok(model.OrderBy(x => x.Title));
        }

        /// <summary>
        /// Создать выражение
        /// </summary>
        [HttpPost("formula")]
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [TraceEventsCollecting]
        public async Task<IActionResult> CreateFormula(FormulaViewModel formulaModel, CancellationToken cToken)
        {
            // Directory is included because the ownership check below reads DirectoryType and
            // OwnerId.
            var application = await _db.Applications
                                        .Include(a => a.Directory)
                                        .Include(a => a.ApplicationFormulas)
                                        .FirstOrDefaultAsync(a => a.Id == formulaModel.ApplicationId, cToken);

            if (application == null)
            {
                // The 404 is returned before any access check, so an unknown application id is
                // reported as not found whatever the caller's rights.
                return new JsonResult(new ErrorResponse(_localizerShared["ApplicationIsNotFound"])) { StatusCode = StatusCodes.Status404NotFound };
            }

            // The user id is compared with the directory owner, so editing requires ownership and
            // not only read access.
            var userId = await _usersService.GetUserIdByName(this.User.Identity.Name);
            var application_exist = await _resourceService.IsResourceAccessible(this.User, ResourceType.Application, application.Id.ToString(), ZaldeTecOperations.Read, false, cToken);

            // All three conditions must hold: read access, a Personal directory, and the caller as
            // its owner. For example, a readable application in a non-personal directory still
            // gets a 403.
            if (!application_exist || application.Directory.DirectoryType != DirectoryType.Personal || application.Directory.OwnerId != userId)
            {
                return new JsonResult(new ErrorResponse(_localizerShared["AccessDenied"].ToString())) { StatusCode = StatusCodes.Status403Forbidden };
            }

            // Runs before GetParsedFormula so the application's data is prepared when the formula
            // is parsed.
            await _applicationDataContainer.InitializeAsync(application.Id, cToken);

            try
            {
                // Плохо, что делается 2 запроса в БД (проверка наличия и возможные еще 2 запроса (проверка наличия и получения связанных значений) внутри GetParsedFormula),
                // но Include не срабатывает, потому что FormulaViewModel не наследует ApplicationFormula к сожалению, может поменять, но лучше не буду
                var (actionResult, parsedFormula) = await GetParsedFormula(formulaModel); 
                // A non-null result is a ready error response from parsing (404 or 400) and is
                // returned unchanged; otherwise parsedFormula holds the id-based text.
                if (actionResult != null)
                {
                    return actionResult;
                }

                // Async flow lets the ambient transaction follow the awaits. If Complete is not
                // reached, because of the duplicate-title return or an exception, disposing the
                // scope rolls the work back.
                using var scope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);
                // Titles must be unique per application; the check compares the exact title within
                // formulaModel.ApplicationId.
                if (await _db.ApplicationFormulas.AnyAsync(x => x.Title == formulaModel.Title && x.ApplicationId == formulaModel.ApplicationId, cToken))
                {
                    return BadRequest(new ErrorResponse(_localizer["FormulaAlreadyExist", formulaModel.Title].ToString()));
                }

                // Formula stores the id-based text used for evaluation and FormulaOrig stores the
                // text as the user typed it. IsSqlMode maps null and false to false.
                var newFormula = new ApplicationFormula
                {
                    Title = formulaModel.Title,
                    ApplicationId = formulaModel.ApplicationId,
                    Formula = parsedFormula,
                    FormulaOrig = formulaModel.Formula,
                    IsSqlMode = formulaModel.IsSqlMode == true
                };

                _db.ApplicationFormulas.Add(newFormula);
                // Saving assigns the database-generated Id, which is returned as the data of the
                // success response.
                await _db.SaveChangesAsync(cToken);

                // Called before Complete, so it runs inside the same ambient scope as the insert.
                await _appModifiedInfoService.TryUpdateApplicationModifiedInfoAsync(application.Id);

                scope.Complete();
                return Ok(new SuccessResponse(_localizer["FormulaCreated"].ToString(), data: newFormula.Id));
            }
            catch (TokenMissingException ex) when (ex.Action is ActionReceiveToken.Redirect)
            {
                // The token is missing and the action is Redirect, so the request is sent to the
                // token endpoint rather than failed.
                _logger.LogTrace( "Redirect to get TGS for external service.");
                // RedirectPreserveMethod answers with 307, so the client repeats the POST with its
                // body. The callback points back to this route, and memoryKey carries the
                // exception's key.
                return RedirectPreserveMethod("/api/v0/create-token-to-external-resource?callbackLink=/api/v0/formula&memoryKey=" + ex.MemoryKey);
            }
        }

        /// <summary>
        /// Обновить формулу
        /// </summary>
        [HttpPut("formula/{id}")]
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [TraceEventsCollecting]
        public async Task<IActionResult> UpdateFormula(int id, FormulaViewModel formulaModel, CancellationToken cToken)
        {
            // Uses the same load and access gate as CreateFormula, keyed on the application id in
            // the request body.
            var application = await _db.Applications
                                        .Include(a=>a.Directory)
                                        .Include(a => a.ApplicationFormulas)
                                        .FirstOrDefaultAsync(a => a.Id == formulaModel.ApplicationId, cToken);

            if (application == null)
            {
                return new JsonResult(new ErrorResponse(_localizerShared["ApplicationIsNotFound"])) { StatusCode = StatusCodes.Status404NotFound };
            }

            var userId = await _usersService.GetUserIdByName(this.User.Identity.Name);
            var application_exist = await _resourceService.IsResourceAccessible(this.User, ResourceType.Application, application.Id.ToString(), ZaldeTecOperations.Read, false, cToken);

            if (!application_exist || application.Directory.DirectoryType != DirectoryType.Personal || application.Directory.OwnerId != userId)
            {
                return new JsonResult(new ErrorResponse(_localizerShared["AccessDenied"].ToString())) { StatusCode = StatusCodes.Status403Forbidden };
            }
            
            await _applicationDataContainer.InitializeAsync(application.Id, cToken);

            try
            {
                // The new text is validated and converted before the stored formula is looked up,
                // so a parse error is reported even when the id does not exist.
                var (actionResult, parsedFormula) = await GetParsedFormula(formulaModel);
                if (actionResult != null)
                {
                    return actionResult;
                }

                // Loaded with tracking so the property changes below are saved by
                // SaveChangesAsync.
                var sourceFormula = await _db.ApplicationFormulas
                    .FirstOrDefaultAsync(x => x.Id == id, cToken);

                if (sourceFormula == null)
                {
                    return new JsonResult(new ErrorResponse(_localizer["FormulaNotFound", formulaModel.Title].ToString())) { StatusCode = StatusCodes.Status404NotFound };
                }
               
                // The formula's own application must match the one in the body, so a formula
                // cannot be edited through another application the caller owns.
                if (sourceFormula.ApplicationId != formulaModel.ApplicationId)
                {
                    return BadRequest(new ErrorResponse(_localizer["InvalidInputValue", "application_id"].ToString()));
                }

                // A uniqueness check is needed only when the title changes; keeping the same title
                // never conflicts with itself.
                if (sourceFormula.Title != formulaModel.Title &&
                    await _db.ApplicationFormulas.AnyAsync(x => x.Title == formulaModel.Title && x.ApplicationId == formulaModel.ApplicationId, cToken))
                {
                    return BadRequest(new ErrorResponse(_localizer["FormulaAlreadyExist", formulaModel.Title].ToString()));
                }

                // The old and new titles drive the rename propagation below. When they are equal,
                // the replacements have nothing to change.
                var oldFormulaTitle = sourceFormula.Title;
                var newFormulaTitle = formulaModel.Title;
                if (oldFormulaTitle != newFormulaTitle &&
                    await _db.ApplicationFormulas.AnyAsync(x => x.Title == newFormulaTitle && x.ApplicationId == formulaModel.ApplicationId, cToken))
                {
                    return BadRequest(new ErrorResponse(_localizer["FormulaAlreadyExist", formulaModel.Title].ToString()));
                }

                var applicationId = formulaModel.ApplicationId;
                // Formulas are selected by the id pattern in their id-based text, and only their
                // FormulaOrig text is rewritten. For example, renaming Revenue to Income changes
                // Revenue to Income in each dependent FormulaOrig, while the id-based Formula
                // already refers to the id and stays as it is.
                await _db.ApplicationFormulas
                    .Where(x => x.ApplicationId == formulaModel.ApplicationId &&
                                x.Formula.Contains(NamingHelper.GetFormulaIdPattern(sourceFormula.Id)))
                    .ForEachAsync(x =>
                    {
                        x.FormulaOrig = FormulaHelper.ReplaceNestedFormulaTitleInFormula(x.FormulaOrig, oldFormulaTitle, newFormulaTitle);
                    }, cToken);

                // Every variable of the application has its Value passed through the title
                // replacement, without prefiltering by reference.
                await _db.Variables
                    .Where(x => x.ApplicationId == applicationId)
                    .ForEachAsync(x =>
                    {
                        x.Value = FormulaHelper.ReplaceNestedFormulaTitleInFormula(x.Value, oldFormulaTitle, newFormulaTitle);
                    }, cToken);

                // Overrides are reached through their Variable's ApplicationId, so the overrides
                // of this application's variables get the same replacement.
                await _db.VariableOverrides
                    .Where(x => x.Variable.ApplicationId == applicationId)
                    .ForEachAsync(x =>
                    {
                        x.Value = FormulaHelper.ReplaceNestedFormulaTitleInFormula(x.Value, oldFormulaTitle, newFormulaTitle);
                    }, cToken);

                // Each dashboard item of the application's dashboards is rewritten by the helper.
                await _db.DashboardItems
                    .Where(x => x.Dashboard.ApplicationId == applicationId)
                    .ForEachAsync(item =>
                    {
                        DashboardItemsHelper.ReplaceNestedFormulaTitleInDashboardItemFormulas(item, oldFormulaTitle, newFormulaTitle);
                        // Update marks the whole item as modified, so all its columns are written
                        // even if the helper changed none.
                        _db.Update(item);
                    }, cToken);

                // The stored formula takes the new title, the new id-based text, the original text
                // and the SQL mode flag from the request.
                sourceFormula.Title = formulaModel.Title;
                sourceFormula.Formula = parsedFormula;
                sourceFormula.FormulaOrig = formulaModel.Formula;
                sourceFormula.IsSqlMode = formulaModel.IsSqlMode == true;

                // The formula is already tracked; Update marks all of its properties modified.
                _db.Update(sourceFormula);
                // One SaveChangesAsync writes the formula and every propagated rename together.
                await _db.SaveChangesAsync(cToken);

                // Here the user id and cancellation token are passed along with the application
                // id.
                await _appModifiedInfoService.TryUpdateApplicationModifiedInfoAsync(application.Id, userId, cToken);

                return Ok(new SuccessResponse(_localizer["FormulaWasEditedSuccessfully"].ToString(), data: sourceFormula.Id));
            }
            catch (TokenMissingException ex) when (ex.Action is ActionReceiveToken.Redirect)
            {
                _logger.LogTrace("Redirect to get TGS for external service.");
                // The callback includes the formula id so the repeated PUT returns to the same
                // resource.
                return RedirectPreserveMethod($"/api/v0/create-token-to-external-resource?callbackLink=/api/v0/formula/{id}&memoryKey={ex.MemoryKey}");
            }
        }

        /// <summary>
        /// Удалить выражение
        /// </summary>
        [HttpDelete("formula/{id}")]
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        public async Task<IActionResult> DeleteFormula(int id)
        {
            // The formula is looked up first; its ApplicationId then selects the application for
            // the access check.
            var formula = await _db.ApplicationFormulas.FirstOrDefaultAsync(x => x.Id == id);
            if (formula == null)
            {
                return new JsonResult(new ErrorResponse(_localizer["FormulaNotFound", id].ToString())) { StatusCode = StatusCodes.Status404NotFound };
            }

            var application = await _db.Applications.Include(a=>a.Directory)
                                                .Include(a => a.ApplicationFormulas)
                                                .FirstOrDefaultAsync(a => a.Id == formula.ApplicationId);

            var userId = await _usersService.GetUserIdByName(this.User.Identity.Name);
            var application_exist = await _resourceService.IsResourceAccessible(this.User, ResourceType.Application, application.Id.ToString(), ZaldeTecOperations.Read);

            // Deletion has the same rule as create and update: read access, a Personal directory,
            // and the caller as owner.
            if (!application_exist || application.Directory.DirectoryType != DirectoryType.Personal || application.Directory.OwnerId != userId)
            {
                return new JsonResult(new ErrorResponse(_localizerShared["AccessDenied"].ToString())) { StatusCode = StatusCodes.Status403Forbidden };
            }

            // Removes the formula row and saves it at once.
            _db.ApplicationFormulas.Remove(formula);
            await _db.SaveChangesAsync();

            await _appModifiedInfoService.TryUpdateApplicationModifiedInfoAsync(application.Id, userId);

            return Ok(new SuccessResponse(_localizer["FormulaWasDeleted"].ToString()));
        }

        /// <summary>
        /// Returns either an error response with a null string, or a null response with the
        /// id-based formula text. Callers must check the first item before using the second.
        /// TokenMissingException is the one exception passed on to the caller.
        /// </summary>
        private async Task<(IActionResult ActionResult, string parsedFormula)> GetParsedFormula(FormulaViewModel formulaModel)
        {
            // A missing application gives a 404 result here as well, independent of the caller's
            // own check.
            var application = await _db.Applications.FirstOrDefaultAsync(x => x.Id == formulaModel.ApplicationId);
            if (application == null)
            {
                return (new JsonResult(new ErrorResponse(_localizerShared["ApplicationIsNotFound"]))
                {
                    StatusCode = StatusCodes.Status404NotFound
                }, null);
            }

            try
            {
                // SQL mode has its own path: a cycle check with the SQL flag set, then conversion
                // to the SQL form with ids, with no expression parsing.
                if (formulaModel.IsSqlMode == true)
                {
                    var isFormulaHaveCycleReferences = _formulasService.IsFormulaHaveCycleReferences(formulaModel.Title,
                        formulaModel.Formula, formulaModel.ApplicationId, true);
                    // The error names the formula and the entity that closes the cycle.
                    if (isFormulaHaveCycleReferences.IsHaveCyclicReferences)
                    {
                        return (BadRequest(new ErrorResponse(_localizerShared["FormulaHaveCycleReference", 
                            formulaModel.Title, isFormulaHaveCycleReferences.ReferenceEntity])), null);
                    }
                    var sqlFormula = _formulasService.GetFormulaSqlWithIdsAsync(formulaModel.Formula, formulaModel.ApplicationId);
                    return (null, sqlFormula);
                }

                // Expression mode runs the cycle check without the SQL flag before any parsing.
                var isFormulaHaveCyclicReferences = _formulasService.IsFormulaHaveCycleReferences(formulaModel.Title, formulaModel.Formula, formulaModel.ApplicationId);

                if (isFormulaHaveCyclicReferences.IsHaveCyclicReferences)
                {
                    return (BadRequest(new ErrorResponse(
                            _localizerShared["FormulaHaveCycleReference", formulaModel.Title, isFormulaHaveCyclicReferences.ReferenceEntity])),
                        null);
                }

                // Its return value is discarded; the call matters for the exceptions it can throw,
                // which the catch blocks below turn into responses.
                _formulasService.GetExpressionListWithNewMethod(formulaModel.Formula, application.Id, _dataSetsService.GetDataWarehouseHandler, null,
                    new SerializationTypes.DashboardItem.DataConfigAdditional(),
                    _dataSetsService.CheckDataConfigFieldsConnectivity);
                // Reached only when validation passed; converts the original text to its id-based
                // form for storage.
                var parsedFormula = _formulasService.GetFormulaWithIds(formulaModel.Formula, formulaModel.ApplicationId);
                return (null, parsedFormula);
            }
            catch (FieldNotFoundException fieldNotFound)
            {
                // An unknown field becomes a 404 that names the missing field.
                return (new JsonResult(new ErrorResponse(_localizer["FieldNotFound", fieldNotFound.NotFoundField].ToString()))
                {
                    StatusCode = StatusCodes.Status404NotFound
                }, null);
            }
            catch (FormulaNotFoundException formulaNotFound)
            {
                // A reference to an unknown formula becomes a 404 that names it.
                return (new JsonResult(new ErrorResponse(_localizer["FormulaNotFound", formulaNotFound.FormulaName].ToString()))
                {
                    StatusCode = StatusCodes.Status404NotFound
                }, null);
            }
            catch (FormulaDifferentModeException)
            {
                // Referencing a formula of the other mode (SQL or expression) is reported with a
                // 404 status.
                return (new JsonResult(new ErrorResponse(_localizer["FormulaDifferentMode"].ToString()))
                {
                    StatusCode = StatusCodes.Status404NotFound
                }, null);
            }
            catch (TokenMissingException)
            {
                // Rethrown so that CreateFormula and UpdateFormula can turn it into a redirect;
                // this catch must stay above the general one, which would otherwise make it a 400.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure becomes a 400 carrying the exception's message.
                return (BadRequest(new ErrorResponse(ex.Message)), null);
            }
        }

        /// <summary>
        /// Проверка выражения
        /// </summary>
        /// <param name="input">Выражение</param>
        /// <param name="appId">id приложения</param>
        /// <returns>Выражение с подменой alias полей на ID полей</returns>
        [HttpPost("testformula/{appId}")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public IActionResult TestFormula([FromBody] string input, [FromRoute] int appId)
        {
            // The generator resolves nested formulas by title, lowercasing both sides within
            // appId, and gets the stored original text; an unknown title yields null.
            var fg = new FormulaGenerator(_localizer, (s) =>
            {
                return _db.ApplicationFormulas
                    .AsNoTracking()
                    .Where(x => x.Title.ToLower() == s.ToLower() && x.ApplicationId == appId)
                    .Select(x => x.FormulaOrig)
                    .FirstOrDefault();
            });
            // Declared outside the try so the tree built inside it can be visited after the error
            // handling.
            BaseASTNode.IASTNode tree = null;
            try
            {
                // The type visitor gets the data type of a field by alias and data set name, and
                // the application's variables with an empty override list.
                tree = fg.GetTree(input, new TypeFormulaVisitor((fieldAlias, dsName) => _formulasService.GetApplicationFieldOrDefault(fieldAlias, dsName, appId).DataType,
                    () => _formulasService.GetVariables(new List<SerializationTypes.DashboardItem.DataConfigVariableOverride>()), _localizer));
            }
            catch (FormulaNotFoundEntityException ex)
            {
                // A data set named in the formula but absent from the application becomes a 400
                // that names both parts of the entity.
                return new JsonResult($"Набор '{ex.Entity.Item1}'[{ex.Entity.Item2}] не найден в приложении")
                {
                    StatusCode = StatusCodes.Status400BadRequest
                };
            }
            catch (FormulaSyntaxException ex)
            {
                // When the error comes from a nested formula, its source text is prefixed, giving
                // "source = message".
                return new JsonResult(ex.SourceFormula == null ? new ErrorResponse(ex.Message) : new ErrorResponse(ex.SourceFormula + " = " + ex.Message))
                {
                    StatusCode = StatusCodes.Status400BadRequest
                };
            }
            catch (Exception ex)
            {
                // Any other exception is returned as a 400 with its message.
                return new JsonResult(new ErrorResponse(ex.Message))
                {
                    StatusCode = StatusCodes.Status400BadRequest
                };
            }

            // Walks the parsed tree, and the visitor builds the diagram text from the nodes it
            // visits.
            var plantVisitor = new PlantUMLASTVisitor();
            tree.Access(plantVisitor);

            // The PlantUML text, built with the input formula, is encoded as UTF-8 into an
            // in-memory stream for the response.
            var stream = new MemoryStream(Encoding.UTF8.GetBytes(plantVisitor.GetPlantUMLString(input)));

            // Sent as a plain-text download named formula.plantuml rather than as JSON.
            return new FileStreamResult(stream, new MediaTypeHeaderValue("text/plain"))
            {
                FileDownloadName = "formula.plantuml"
            };
        }
    }
}
