/*
 * Classifies incoming request paths and detects automatic requests by reading routing attributes
 * from API controllers through reflection. DefineMethod builds route templates with GetRoute on
 * each call, tests the path against them in a fixed order and returns the first matching ApiMethod
 * inside an operation result. IsAutoRequest needs two things: an X-Request-Mode header of auto,
 * and an exact, case-insensitive path match against a lazily built set of controller routes.
 * GetRoute and GetRouteTemplate only read attributes and keep no state, so that lazy set is the
 * only state shared between calls.
 */
using ZaldeTec.Core.Operations;
using System.Reflection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Routing;
using ZaldeTec.ApiControllers;
using ZaldeTec.ApiControllers.DataSets;
using ZaldeTec.ApiControllers.Etl;
using ZaldeTec.ApiControllers.Formulas;
using ZaldeTec.ApiControllers.Models;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure;
using ZaldeTec.Core.Infrastructure.Extensions;

namespace ZaldeTec.Infrastructure.Helpers;

public static class ApiMethodsMethodHelper
{
    /// <summary>
    /// Returns Success with Undefined when the path is null or empty or matches no route. Any
    /// exception thrown while reading attributes or matching is caught and returned as an Error
    /// result, not thrown to the caller.
    /// </summary>
    public static IOperationResult<ApiMethod> DefineMethod(string? path)
    {
        // ApiMethod.Undefined используется по умолчанию и в случае не реализованного метода / устаревшего метода
        ApiMethod result = ApiMethod.Undefined;

        try
        {
            if (!string.IsNullOrEmpty(path))
            {
                #region Methods

                // Route templates are looked up by reflection again on every call, with nothing
                // cached between calls. A route is null when neither the action nor its controller
                // carries a routing attribute.
                var dataSetsApiControllerType = typeof(DataSetsApiController);
                var testViewControllerFilterRoute = GetRoute(dataSetsApiControllerType, nameof(DataSetsApiController.GetDataConfigsQueryResultAsync));
                var modelBuildControllerPreviewRoute = GetRoute(dataSetsApiControllerType, nameof(DataSetsApiController.GetModelTablePreviewAsync));
                var modelBuildControllerJoinablePreviewRoute = GetRoute(dataSetsApiControllerType, nameof(DataSetsApiController.GetJoinablePreview));
                var addCalendarRoute = GetRoute(dataSetsApiControllerType, nameof(DataSetsApiController.CreateCalendarAsync));
                var updateCalendarRoute = GetRoute(dataSetsApiControllerType, nameof(DataSetsApiController.ChangeCalendarAsync));
                var dataSetMetaInformation = GetRoute(dataSetsApiControllerType, nameof(DataSetsApiController.GetDataSetMetaInformation));
                var applicationDataSetsMetaInformation = GetRoute(dataSetsApiControllerType, nameof(DataSetsApiController.GetApplicationDataSetsMetaInformation));
                
                var etlApiControllerType = typeof(EtlApiController);
                var modelBuildControllerTablesRoute = GetRoute(etlApiControllerType, nameof(EtlApiController.GetDataSetSchemasAsync));
                var modelBuildControllerValidateRoute = GetRoute(etlApiControllerType, nameof(EtlApiController.CheckTransformationsAsync));
                var modelBuildControllerBlocksRoute = GetRoute(etlApiControllerType,nameof(EtlApiController.GetFilterOptions));
                
                var viewSettingsApiControllerType = typeof(FilterOptionsApiController);
                var viewSettingsControllerBlocksRoute = GetRoute(viewSettingsApiControllerType, nameof(FilterOptionsApiController.GetFilterOptions));
                
                var modelApiControllerType = typeof(ModelsApiController);
                var modelRelationshipsCreateRoute = GetRoute(modelApiControllerType, nameof(ModelsApiController.SaveModelRelationships));
                var modelRelationshipsUpdateRoute = GetRoute(modelApiControllerType, nameof(ModelsApiController.UpdateModelRelationships));
                var modelRelationshipsCompatibilityIndex = GetRoute(modelApiControllerType, nameof(ModelsApiController.GetModelRelationshipCompatibilityIndex));
                var modelRelationshipsGetInvalidRelationships = GetRoute(modelApiControllerType, nameof(ModelsApiController.GetInvalidRelationships));
                
                var getModelInfo = GetRoute(modelApiControllerType, nameof(ModelsApiController.GetModelInfo));
                
                var exportApiControllerType = typeof(ExportApiController);
                var exportViewModelDataRoute = GetRoute(exportApiControllerType, nameof(ExportApiController.ExportData));

                var variablesApiControllerType = typeof(VariablesApiController);
                var createVariablesRoute = GetRoute(variablesApiControllerType, nameof(VariablesApiController.Create));
                var updateVariablesRoute = GetRoute(variablesApiControllerType, nameof(VariablesApiController.Update));
                
                var formulasApiControllerType = typeof(FormulasApiController);
                var createFormulasRoute = GetRoute(formulasApiControllerType, nameof(FormulasApiController.CreateFormula));
                var updateFormulasRoute = GetRoute(formulasApiControllerType, nameof(FormulasApiController.UpdateFormulaAsync));

                #endregion
                
                // Only this branch uses plain string.Contains instead of PathContainsRoute. If
                // this route is null, Contains throws, and the catch below turns that into an
                // Error result.
                if (path.Contains(testViewControllerFilterRoute))
                {
                    result = ApiMethod.GetDataSetsTable;
                }
                else if (path.PathContainsRoute(modelBuildControllerBlocksRoute))
                {
                    result = ApiMethod.GetBlocksList;
                }
                else if (path.PathContainsRoute(viewSettingsControllerBlocksRoute))
                {
                    result = ApiMethod.GetFiltrationBlocks;
                }
                else if (path.PathContainsRoute(modelBuildControllerPreviewRoute))
                {
                    result = ApiMethod.GetModelTablePreviewAsync;
                }
                else if (path.PathContainsRoute(modelBuildControllerJoinablePreviewRoute))
                {
                    result = ApiMethod.GetJoinablePreview;
                }
                else if (path.PathContainsRoute(modelBuildControllerTablesRoute))
                {
                    result = ApiMethod.GetEtlTables;
                }
                else if (path.PathContainsRoute(modelBuildControllerValidateRoute))
                {
                    result = ApiMethod.TransformationValidation;
                }
                else if (path.PathContainsRoute(modelRelationshipsCompatibilityIndex))
                {
                    result = ApiMethod.GetCompatibilityIndexFromModelBuilder;
                }
                else if (path.PathContainsRoute(modelRelationshipsUpdateRoute))
                {
                    result = ApiMethod.UpdateRelationships;
                }
                else if (path.PathContainsRoute(modelRelationshipsCreateRoute))
                {
                    result = ApiMethod.SaveRelationships;
                }
                else if (path.PathContainsRoute(modelRelationshipsGetInvalidRelationships))
                {
                    result = ApiMethod.GetInvalidRelationship;
                }
                else if (path.PathContainsRoute(getModelInfo))
                {
                    result = ApiMethod.GetModelInfo;
                }
                else if (path.PathContainsRoute(updateCalendarRoute))
                {
                    result = ApiMethod.UpdateCalendar;
                }
                else if (path.PathContainsRoute(addCalendarRoute))
                {
                    result = ApiMethod.CreateCalendar;
                }
                else if (path.PathContainsRoute(exportViewModelDataRoute))
                {
                    result = ApiMethod.ExportViewModelData;
                }
                else if (path.PathContainsRoute(updateVariablesRoute))
                {
                    result = ApiMethod.UpdateVariable;
                }
                else if (path.PathContainsRoute(createVariablesRoute))
                {
                    result = ApiMethod.CreateVariable;
                }
                else if (path.PathContainsRoute(updateFormulasRoute))
                {
                    result = ApiMethod.UpdateFormula;
                }
                else if (path.PathContainsRoute(createFormulasRoute))
                {
                    result = ApiMethod.CreateFormula;
                }
                else if (path.PathContainsRoute(dataSetMetaInformation))
                {
                    result = ApiMethod.GetDataSetMetaInformation;
                }
                else if (path.PathContainsRoute(applicationDataSetsMetaInformation))
                {
                    result = ApiMethod.GetApplicationDataSetsMetaInformation;
                }
            }
        }
        catch (Exception e)
        {
            // The exception is wrapped, not rethrown, so callers must check the result state
            // before reading its value.
            return OperationResult.Error<ApiMethod>(e);
        }

        return OperationResult.Success(result);
    }

    /// <summary>
    /// <para>Получение полного роута метода (из атрибутов Microsoft.AspNetCore.Mvc)</para>
    /// <para>Первый приоритет у атрибута на метод, если атрибут не найден - атрибут на контроллер, если и его нет => null</para>
    /// </summary>
    /// <param name="type">Тип контроллера</param>
    /// <param name="methodName">Наименование метода</param>
    /// <returns>Строка роута, если не найдено, то null</returns>
    public static string? GetRoute(Type type, string methodName)
    {
        // The controller-level RouteAttribute supplies the fallback template.
        var routeAttribute = type.GetCustomAttribute<RouteAttribute>();
        // Looks up the public method by name and reads its HttpGet/HttpPost-style attribute. If
        // the method is missing, the null-conditional chain yields null and the controller
        // template is used instead. An overloaded name makes GetMethod throw
        // AmbiguousMatchException.
        var httpMethodAttribute = type
            .GetMethod(methodName)
            ?.GetCustomAttribute(typeof(HttpMethodAttribute)) as HttpMethodAttribute;
        
        // Only one template is returned; the method and controller templates are not joined. An
        // action marked [HttpGet("x")] on a controller routed "api/y" yields "x", while an action
        // whose attribute has no template yields "api/y".
        var result = httpMethodAttribute?.Template ?? routeAttribute?.Template;
        
        return result;
    }
    
    /// <summary>
    /// Returns the controller's own RouteAttribute template, or null when it has none.
    /// </summary>
    public static string? GetRouteTemplate<T>() where T : ControllerBase
    {
        var routeAttribute = typeof(T).GetCustomAttribute<RouteAttribute>();
        return routeAttribute?.Template;
    }
    
    public static bool IsAutoRequest(HttpContext context)
    {
        // A missing header becomes an empty string, which never equals auto, so such a request is
        // never treated as automatic.
        var xRequestMode = context.Request.Headers.TryGetValue("X-Request-Mode", out var headerValue) ? 
            headerValue.ToString() : string.Empty;

        // The header check runs first and short-circuits, so the path lookup only happens for
        // requests marked auto.
        return string.Equals(xRequestMode, "auto", StringComparison.OrdinalIgnoreCase) 
               && IsApiUseInAutoRequest(context.Request);
    }

    private static bool IsApiUseInAutoRequest(HttpRequest httpRequest)
    {
        var result = false;
        
        // An empty or null path value skips the loop and yields false.
        var path = httpRequest.Path.Value;
        if (!string.IsNullOrEmpty(path))
        {
            // The set is scanned linearly with exact, case-insensitive equality, so a longer path
            // that only starts with a cached route does not match.
            foreach (var apiPattern in _pathCache.Value)
            {
                if (path.Equals(apiPattern, StringComparison.OrdinalIgnoreCase))
                {
                    result = true;
                    break;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Built once on first use with the default thread-safe Lazy initialization, then shared by
    /// every request. Each entry is a leading slash plus the controller template, so a template
    /// api/x becomes /api/x, and a null template gives just a slash.
    /// </summary>
    private static readonly Lazy<HashSet<string>> _pathCache = new(() => new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        $"/{GetRouteTemplate<BackgroundProcessesApiController>()}"
    });
}
