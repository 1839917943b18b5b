/*
 * Manages variables that belong to an application and are stored as public expressions, plus
 * per-user override values for them. Create and update check read access, load the application's
 * data container, reject titles already used in the application (compared case-insensitively), and
 * then validate the formula by building and running a one-measure dashboard query against the
 * application's data source. Writes to the expressions go through the modify-expression service.
 * Create runs inside a serializable transaction, update clears two tag-based caches when memory
 * caching is on, and delete and override writes refresh the application's modified info. Overrides
 * are read and written directly through the database context, keyed by owner id and expression
 * reference.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.DashboardQueryDTOs;
using ZaldeTec.DTOs.VariablesDTOs;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Formulas.GardeBex.Exceptions;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Core.Enums;
using ZaldeTec.Services.ServiceModel;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Repositories.Implementation.Exppression;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.ViewModels.Variable;
using ZaldeTec.Core.Caching;
using ZaldeTec.Services.Interfaces.ApplicationServices;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.QueryBuilders;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.SerializationTypes;

namespace ZaldeTec.Services;

/// <summary>
/// The primary constructor's parameters are copied into readonly fields. The two caches are looked
/// up by name once, when the service is constructed.
/// </summary>
public sealed class VariablesService(
    global::ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext db,
    IStringLocalizer<VariablesService> localizer,
    IAccessCheckerFacade accessCheckerFacade,
    IUsersService usersService,
    IHttpContextAccessor httpContextAccessor,
    ILogger<VariablesService> logger,
    IMapper mapper,
    IApplicationDataContainer applicationDataContainer,
    IGetExpressionService getExpressionService,
    IModifyExpressionService modifyExpressionService,
    IOptions<MemoryCacheSettings> memoryCacheSettings,
    ICacheProvider cacheProvider,
    IFormulasService formulasService,
    IApplicationRepository appRepo,
    IDataHandlersService dataHandlersService,
    IDataConfigService dataConfigService,
    IDashboardQueryService dashboardQueryService,
    IQueryDataService queryDataService,
    IDwhService dwhService,
    IApplicationModifiedInfoService appModifiedInfoService,
    ITransactionManager<ZaldeTecDatabaseContext> transactionManager,
    Core.QueryLogs.ITraceEventsLogger<Core.QueryLogs.TraceEventsLog> traceLogger) : IVariablesService
{
    private readonly ZaldeTecDatabaseContext _db = db;
    private readonly IStringLocalizer<VariablesService> _localizer = localizer;
    private readonly IAccessCheckerFacade _accessCheckerFacade = accessCheckerFacade;
    private readonly IUsersService _usersService = usersService;
    private readonly IHttpContextAccessor _httpContextAccessor = httpContextAccessor;
    private readonly ILogger<VariablesService> _logger = logger;
    private readonly IGetExpressionService _getExpressionService = getExpressionService;
    private readonly IModifyExpressionService _modifyExpressionService = modifyExpressionService;
    private readonly IMapper _mapper = mapper;
    private readonly IApplicationDataContainer _applicationDataContainer = applicationDataContainer;
    /// <summary>
    /// The options value is read once here, so the Enabled flag seen by UpdateAsync is the one
    /// present when the service was constructed.
    /// </summary>
    private readonly MemoryCacheSettings _memoryCacheSettings = memoryCacheSettings.Value;
    /// <summary>
    /// Entries in this named cache are removed by application-id tag after a successful update, so
    /// cached expression lists for that application are rebuilt.
    /// </summary>
    private readonly ICacheService _handledExpressionListCache =
      cacheProvider.GetCache("HandledExpressionListConfigs");
    /// <summary>
    /// Cleared together with the expression-list cache in UpdateAsync, using the same
    /// application-id tag.
    /// </summary>
    private readonly ICacheService _handledFormulaConfigCache =
      cacheProvider.GetCache("HandledFormulaConfigs");
    private readonly IFormulasService _formulasService = formulasService;
    private readonly IApplicationRepository _appRepo = appRepo;
    private readonly IDataHandlersService _dataHandlersService = dataHandlersService;
    private readonly IDashboardQueryService _dashboardQueryService = dashboardQueryService;
    private readonly IQueryDataService _queryDataService = queryDataService;
    private readonly IDwhService _dwhService = dwhService;
    private readonly IApplicationModifiedInfoService _appModifiedInfoService = appModifiedInfoService;
    private readonly ITransactionManager<ZaldeTecDatabaseContext> _transactionManager = transactionManager;
    private readonly Core.QueryLogs.ITraceEventsLogger<Core.QueryLogs.TraceEventsLog> _traceLogger = traceLogger;

    /// <summary>
    /// Includes Directory because IsResourceAccessible reads application.Directory. A missing
    /// application throws EntityException instead of returning null, so callers never need a null
    /// check.
    /// </summary>
    private async Task<Application> GetApplicationAsync(int applicationId)
    {
      var application = await _db.Applications
        .Include(x => x.Directory)
        .FirstOrDefaultAsync(x => x.Id == applicationId);

      if (application is null)
      {
        throw new EntityException(_localizer["ApplicationNotFound"]);
      }

      return application;
    }

    /// <summary>
    /// Grants access if the access checker allows Read on the application for the current user, or
    /// if the application's directory is personally accessible to the current user id. The
    /// personal-directory check runs only when the checker returns false.
    /// </summary>
    private async Task<bool> IsResourceAccessible(Application application)
    {
      var user = _httpContextAccessor.HttpContext.User;
      var userId = await _usersService.GetCurrentUserIdAsync();

      return await _accessCheckerFacade.CheckAsync<Application, int>(
          application.Id,
          AllowOperationType.Read) || application.Directory.IsAccessibleAsPersonal(userId);
    }

    /// <summary>
    /// Flow: access check, container initialisation, transaction, duplicate-title lookup, formula
    /// validation, creation, then commit. Any exception thrown inside the try leaves the
    /// transaction uncommitted before it is disposed.
    /// </summary>
    public async Task<IOperationResult> CreateAsync(VariableRequest entity, CancellationToken cToken = default)
    {
      var application = await _appRepo.GetAppAsync(entity.ApplicationId, cToken);

      if (!await IsResourceAccessible(application))
      {
        return OperationResult.AccessDenied(entity);
      }

      // Declared outside the try so the finally block can dispose it. It stays null when the
      // manager does not open a new transaction.
      IDbContextTransaction transaction = null;

      // Runs before the transaction opens and before the title check and formula validation below.
      await _applicationDataContainer.InitializeAsync(application.Id, cToken);

      // Serializable isolation makes the title lookup and the insert one unit, so a concurrent
      // insert of the same title between them conflicts instead of passing unnoticed. If the
      // manager returns null, this method neither commits nor disposes anything.
      transaction = await _transactionManager.BeginTransactionIfNotExistsAsync(IsolationLevel.Serializable, cToken);

      try
      {
        var getVariablesResult = await _getExpressionService.GetVariablesAsync(
          new ExpressionApplicationReferenceRepositoryFilter
          {
            ApplicationId = new PropertyFilter<int> { Equal = application.Id },
            Title = new StringFilter { EqualsIgnoreCase = entity.Title }
          },
          cToken);

        // Success means a variable with this title already exists in the application, ignoring
        // case. For example, an existing "Rate" blocks a new "rate". Exception is rethrown.
        // NotFound falls through, which is the path that allows creation.
        switch (getVariablesResult.Status)
        {
          case StatusOperation.Success:
            throw new Exception(_localizer["VariableAlreadyExist", entity.Title]);
          case StatusOperation.Exception:
            throw getVariablesResult.Exception;
        }

        // Throws on an invalid formula. Because it is inside the try, the transaction is disposed
        // without a commit.
        await ValidateVariableAsync(entity, application, cToken);

        var createResult = await _modifyExpressionService.CreatePublicExpressionAsync(
          new PublicExpressionServiceModel
          {
            ApplicationId = application.Id,
            IsVariable = true,
            FormulaText = entity.Value,
            IsSqlMode = false,
            Title = entity.Title
          },
          cToken);

        // Only an Exception status aborts. Any other status continues to the commit and reads
        // createResult.Result.
        if (createResult.Status == StatusOperation.Exception)
        {
          throw createResult.Exception;
        }

        // The commit happens before the response model is built, so a successful return means the
        // data is committed whenever this method opened the transaction.
        if (transaction is not null)
        {
          await transaction.CommitAsync(cToken);
        }

        // Id is filled from the created ExpressionId, not from a public-reference id.
        var publicExpression = new ExpressionApplicationReferenceRepositoryModel
        {
          ApplicationId = createResult.Result.ApplicationId,
          FormulaText = createResult.Result.FormulaText,
          Title = createResult.Result.Title,
          Id = createResult.Result.ExpressionId
        };

        return OperationResult.Success(publicExpression);
      }
      finally
      {
        if (transaction is not null)
        {
          await transaction.DisposeAsync();
        }
      }
    }

    /// <summary>
    /// Takes a Guid, unlike the int ids used elsewhere, and accepts no cancellation token. Access
    /// comes only from the checker, without the personal-directory fallback.
    /// </summary>
    public async Task<IOperationResult<List<ExpressionApplicationReferenceRepositoryModel>>> GetAllAsync(
      Guid applicationId)
    {
      var application = await _appRepo.GetAppAsync(applicationId);
      if (!await _accessCheckerFacade.CheckAsync<Application, int>(
          application.Id,
          AllowOperationType.Read))
      {
        return OperationResult.AccessDenied<List<ExpressionApplicationReferenceRepositoryModel>>();
      }

      var getExpressionResult = await _getExpressionService.GetVariablesAsync(
          new ExpressionApplicationReferenceRepositoryFilter
          {
            ApplicationId = new PropertyFilter<int> { Equal = application.Id }
          });

      // Any status other than Exception, including NotFound, becomes Success wrapping whatever
      // Result holds.
      return getExpressionResult.Status == StatusOperation.Exception
        ? OperationResult.Error<List<ExpressionApplicationReferenceRepositoryModel>>(getExpressionResult.Exception)
        : OperationResult.Success<List<ExpressionApplicationReferenceRepositoryModel>>(getExpressionResult.Result);
    }

    /// <summary>
    /// Work is split into trace scopes for loading, validation, persistence and cache invalidation.
    /// Unlike CreateAsync, no transaction is opened here.
    /// </summary>
    public async Task<IOperationResult> UpdateAsync(
      int expressionId, VariableRequest updatedVariable, CancellationToken cToken = default)
    {
      Application application;
      using (_traceLogger.DeriveTraceEventsLogScope("Load variable update context"))
      {
        application = await _appRepo.GetAppAsync(updatedVariable.ApplicationId, cToken);

        if (!await IsResourceAccessible(application))
        {
          return OperationResult.AccessDenied(updatedVariable);
        }

        await _applicationDataContainer.InitializeAsync(application.Id, cToken);
      }

      ExpressionApplicationReferenceRepositoryModel currentVariableInfo;
      using (_traceLogger.DeriveTraceEventsLogScope("Validate variable update"))
      {
        // The variable is checked under the key "<Title>_variable". For example, Title "Rate"
        // becomes "Rate_variable", and a value that refers back to it is reported as a cycle. A
        // cycle throws instead of returning an error result.
        if (_formulasService.CheckCycleReferenceForUpdateReferenceFormulaAndVariable(
            $"{updatedVariable.Title}_variable", updatedVariable.Value))
        {
          throw new FormulaParsingCycleReferenceDetectException([updatedVariable.Value]);
        }

        // Looks up the stored variable by expression id to get its public-reference id and current
        // values.
        var getExpreesionResult = await _getExpressionService.GetVariablesAsync(
            new ExpressionApplicationReferenceRepositoryFilter
            {
              ExpressionId = new PropertyFilter<int> { Equal = expressionId }
            },
            cToken);

        currentVariableInfo = new ExpressionApplicationReferenceRepositoryModel();

        // An Exception status returns Error and a NotFound status returns NotFound. Only Success
        // reaches the title and formula checks.
        switch (getExpreesionResult.Status)
        {
          case StatusOperation.Success:
            currentVariableInfo = getExpreesionResult.Result.FirstOrDefault();
            break;
          case StatusOperation.Exception:
            return OperationResult.Error(getExpreesionResult.Exception);
          case StatusOperation.NotFound:
            return OperationResult.NotFound(updatedVariable);
        }

        // The duplicate lookup runs only when the title differs from the stored one under
        // case-sensitive Equals. An unchanged title skips the lookup, which would otherwise find
        // the variable itself.
        if (!updatedVariable.Title.Equals(currentVariableInfo.Title))
        {
          var getVariablesResult = await _getExpressionService.GetVariablesAsync(
            new ExpressionApplicationReferenceRepositoryFilter
            {
              Title = new StringFilter {EqualsIgnoreCase = updatedVariable.Title},
              ApplicationId = new PropertyFilter<int> {Equal = application.Id}
            },
            cToken);

          // Success means another variable in the application already uses the new title, ignoring
          // case, and this throws. Exception is returned as Error, and NotFound continues.
          switch (getVariablesResult.Status)
          {
            case StatusOperation.Success:
              throw new Exception(_localizer["VariableAlreadyExist", updatedVariable.Title]);
            case StatusOperation.Exception:
              return OperationResult.Error(getVariablesResult.Exception);
          }
        }

        // Runs the same query-based validation as CreateAsync, so an invalid formula throws before
        // anything is persisted.
        await ValidateVariableAsync(updatedVariable, application, cToken);
      }

      using (_traceLogger.DeriveTraceEventsLogScope("Persist variable update"))
      {
        // Both the requested values and the stored ones are passed to the update call. Both models
        // carry the stored public-reference id, so the same reference is updated instead of a new
        // one being created.
        var updateResult = await _modifyExpressionService.UpdatePublicExpressionsAsync(
            // UI
            new PublicExpressionServiceModel
            {
              ExpressionPublicReferenceId = currentVariableInfo.Id,
              FormulaText = updatedVariable.Value,
              IsSqlMode = false,
              Title = updatedVariable.Title,
              IsVariable = true,
              ApplicationId = application.Id,
              ExpressionId = expressionId
            },
            // Current:
            new PublicExpressionServiceModel
            {
              ExpressionPublicReferenceId = currentVariableInfo.Id,
              ExpressionId = currentVariableInfo.ExpressionId,
              FormulaText = currentVariableInfo.FormulaText,
              IsSqlMode = currentVariableInfo.IsSqlMode,
              Title = currentVariableInfo.Title,
              IsVariable = currentVariableInfo.IsVariable,
              ApplicationId = currentVariableInfo.ApplicationId,
            },
            cToken);

        // An Exception status returns before the caches are cleared, so a failed update leaves
        // cached entries untouched.
        if (updateResult.Status == StatusOperation.Exception)
        {
          return OperationResult.Error(updateResult.Exception);
        }
      }

      // Clears both caches by the application-id tag. For example, application 42 clears tag "42".
      // This is skipped entirely when memory caching is disabled.
      if (_memoryCacheSettings.Enabled)
      {
        using (_traceLogger.DeriveTraceEventsLogScope("Invalidate variable caches"))
        {
          await _handledExpressionListCache.RemoveByTagAsync(
            new List<string> { application.Id.ToString() }, cToken);

          await _handledFormulaConfigCache.RemoveByTagAsync(
            new List<string> { application.Id.ToString() }, cToken);
        }
      }

      return OperationResult.Success(updatedVariable);
    }

    /// <summary>
    /// The id is an expression id. The variable is looked up first only to find its application for
    /// the access check.
    /// </summary>
    public async Task<OperationResult> DeleteAsync(int id)
    {
      Application application;
      using (_traceLogger.DeriveTraceEventsLogScope("Load variable delete context"))
      {
        var variablesResult = await _getExpressionService.GetVariablesAsync(
          new ExpressionApplicationReferenceRepositoryFilter
          {
            ExpressionId = new PropertyFilter<int> { Equal = id }
          });

        // Exception and NotFound return early. A Success result continues to read the first match.
        switch (variablesResult.Status)
        {
          case StatusOperation.Exception:
            return OperationResult.Error(variablesResult.Exception);
          case StatusOperation.NotFound:
            return OperationResult.NotFound();
        }

        var variable = variablesResult.Result.FirstOrDefault();
        // Uses GetApplicationAsync so Directory is loaded for the access check. A missing
        // application throws EntityException instead of returning NotFound.
        application = await GetApplicationAsync(variable.ApplicationId);
        if (!await IsResourceAccessible(application))
        {
          return OperationResult.AccessDenied();
        }
      }

      // Deletes by the same expression id used in the lookup. An Exception status returns before
      // modified info is touched.
      using (_traceLogger.DeriveTraceEventsLogScope("Delete variable"))
      {
        var result = await _modifyExpressionService.DeletePublicExpressionAsync(id);
        if (result.Status == StatusOperation.Exception)
        {
          return OperationResult.Error(result.Exception);
        }
      }

      // Reached only after a successful delete, so the application's modified info changes only
      // when the variable was actually removed.
      using (_traceLogger.DeriveTraceEventsLogScope("Update application modified info"))
      {
        await _appModifiedInfoService.TryUpdateApplicationModifiedInfoAsync(application.Id);
      }

      return OperationResult.Success();
    }

    /// <summary>
    /// Записывает или обновляет персональное значение переменной для пользователя
    /// </summary>
    public async Task<IOperationResult<VariableOverrideDTO>> OverrideVariableForUserAsync(
      int variableExpressionId,
      string newVariableValue,
      string userId,
      CancellationToken cToken = default)
    {
      // Declared outside the first trace scope so the access-check scope can read it.
      OperationResult<List<ExpressionApplicationReferenceRepositoryModel>> variableResult;
      using (_traceLogger.DeriveTraceEventsLogScope("Load variable override context"))
      {
        // An unknown user id yields AccessDenied, not NotFound.
        var user = await _usersService.GetUserByIdAsync(userId);
        if (user == null)
        {
          return OperationResult.AccessDenied<VariableOverrideDTO>();
        }

        variableResult = await _getExpressionService.GetVariablesAsync(
            new ExpressionApplicationReferenceRepositoryFilter
            {
              ExpressionId = new PropertyFilter<int> { Equal = variableExpressionId }
            },
            cToken);
      }

      ExpressionApplicationReferenceRepositoryModel expressionApplicationReference;
      using (_traceLogger.DeriveTraceEventsLogScope("Check variable override access"))
      {
        // NotFound maps to NotFound, and every other non-success status maps to Error carrying the
        // lookup's exception.
        if (variableResult.Status != StatusOperation.Success)
        {
          switch (variableResult.Status)
          {
            case StatusOperation.NotFound:
              return OperationResult.NotFound<VariableOverrideDTO>();
            default:
              return OperationResult.Error<VariableOverrideDTO>(variableResult.Exception);
          }
        }

        expressionApplicationReference = variableResult.Result.FirstOrDefault();
        // A Success result with no rows is also treated as NotFound.
        if (expressionApplicationReference == null)
        {
          return OperationResult.NotFound<VariableOverrideDTO>();
        }

        // Access is checked for the target userId, not for the caller, and only through the
        // checker, without the personal-directory fallback.
        if (!await _accessCheckerFacade.WithUser(userId)
            .CheckAsync<Application, int>(expressionApplicationReference.ApplicationId,
              AllowOperationType.Read, cToken))
        {
          return OperationResult.AccessDenied<VariableOverrideDTO>();
        }
      }

      VariableOverride existingOverride;
      using (_traceLogger.DeriveTraceEventsLogScope("Load existing variable override"))
      {
        // Includes the expression reference because the returned DTO reads ExpressionId through
        // it. The pair of owner and reference identifies at most the one override used here.
        existingOverride =
          await _db.VariableOverrides
            .Include(vo => vo.ExpressionApplicationReference)
            .FirstOrDefaultAsync(x => x.OwnerId == userId &&
                                     x.ExpressionApplicationReferenceId == expressionApplicationReference.Id, cToken);
      }

      // Failures while saving or updating modified info are logged and returned as an Error result
      // instead of propagating.
      try
      {
        using (_traceLogger.DeriveTraceEventsLogScope("Persist variable override"))
        {
          // Insert-or-update: a new row is added when the user has no override for this reference;
          // otherwise only Value changes on the loaded row.
          if (existingOverride == null)
          {
            existingOverride = new VariableOverride
            {
              OwnerId = userId,
              ExpressionApplicationReferenceId = expressionApplicationReference.Id,
              Value = newVariableValue
            };
            _db.VariableOverrides.Add(existingOverride);
          }
          else
          {
            existingOverride.Value = newVariableValue;
            _db.Update(existingOverride);
          }

          // Saves before refreshing modified info, so the application is marked modified only
          // after the override is stored.
          await _db.SaveChangesAsync(cToken);

          await _appModifiedInfoService.TryUpdateApplicationModifiedInfoAsync(
            expressionApplicationReference.ApplicationId, cToken: cToken);

          // VariableId is the expression id taken from the override's navigation, matching the id
          // the caller passed in.
          return OperationResult.Success(new VariableOverrideDTO
          {
            Value = existingOverride.Value,
            VariableId = existingOverride.ExpressionApplicationReference.ExpressionId
          });
        }
      }
      catch (Exception ex)
      {
        _logger.LogError(ex, "Failed to update variable");
        return OperationResult.Error<VariableOverrideDTO>(ex);
      }
    }

    /// <summary>
    /// Получает все личные значения переменных для пользователя по приложению
    /// </summary>
    public async Task<IEnumerable<VariableOverrideDTO>> GetVariableOverridesAsync(
      int applicationId, string userId, CancellationToken cToken = default)
    {
      // The trace scope lasts until the method returns because of the using declaration.
      using var tScope = _traceLogger.DeriveTraceEventsLogScope("VariablesService.GetVariableOverridesAsync");
      // Read-only query without tracking. It filters by owner and by the application reached
      // through the expression reference. No access check is made here, and a user with no
      // overrides gets an empty list.
      var overrides = await _db.VariableOverrides
        .Include(vo => vo.ExpressionApplicationReference)
        .Where(vo => vo.OwnerId == userId &&
                     vo.ExpressionApplicationReference.ApplicationId == applicationId)
        .AsNoTracking()
        .ToListAsync(cToken);

      return _mapper.Map<List<VariableOverrideDTO>>(overrides);
    }

    /// <summary>
    /// Проверяем формулу на валидность и соответствие нашим заявленным условиям:
    /// - результат в одну строку и одну колонку
    /// - запрос с использованием переменной не выбивает ошибку
    /// </summary>
    private async Task ValidateVariableAsync(VariableRequest variable, Application application,
      CancellationToken cToken = default)
    {
      // Wraps the variable as a single formula item, with the title and the raw formula text as
      // its properties.
      var dataConfig = new DataConfigItem(
        ConfigValueType.formula,
        new DataConfigItemProperties
        {
          Title = variable.Title,
          Formula = variable.Value
        });

      // The processed item becomes the only measure of the test query below.
      var handledDataConfig = _formulasService.HandleFormula(dataConfig, null, application.Id, false);

      // A single "values" entry of measures schema is the data-config shape passed to the
      // dashboard query builder.
      var dataConfigValue = new Dictionary<string, DataConfig>()
      {
        {
          "values",
          new DataConfig(GraphDataConfigSchemaType.measures, new List<DataConfigItem>()
          {
            handledDataConfig
          })
        }
      };

      // Resolves the application's data source. Its DataSourceType also selects the query dialect
      // in the DTO below.
      var dataSource = await DataSourceHelper.GetDataSourceAsync(
        _db,
        application.Id,
        _dwhService,
        cToken);

      var dashboardQueryDto = new DashboardQueryDTO
      {
        ApplicationId = application.Id,
        DataSourceType = dataSource.DataSourceType,
        DataConfigs = dataConfigValue,
        DataConfigAdditional = new DataConfigAdditional(),
        CancellationToken = cToken
      };

      // Builds the real query a dashboard would run for this measure, so validation exercises the
      // same path as later use.
      QueryBuilder query = await _dashboardQueryService.ConstructDashboardQueryAsync(dashboardQueryDto);

      QueryData queryResult = null;

      try
      {
        // noCache: true forces the query to run against the source instead of returning a cached
        // result.
        var result = await _queryDataService.GetDataSourceQueryResultAsync(
          dataSource,
          query, null, noCache: true, cToken: cToken);

        queryResult = result.QueryData;
      }
      catch (TokenMissingException)
      {
        throw;
      }
      catch (ClickHouse.Client.ClickHouseServerException cex)
      {
        _logger.LogError("Variable validation error: {Message}. Query: {Query}", cex.Message, query);
        throw new Exception(cex.Message, cex);
      }
      catch (Exception ex)
      {
        _logger.LogError("Variable validation error: {Message}. Query: {Query}", ex.Message, query);
        throw new Exception(_localizer["InvalidVariable"]);
      }

      // The result must be one row with one column. For example, one row holding one value passes,
      // while two rows, or one row holding two values, throws InvalidVariable.
      if (queryResult.QueryResult.Count > 1
          || queryResult.QueryResult[0].Length > 1)
      {
        throw new Exception(_localizer["InvalidVariable"]);
      }
    }
  }
