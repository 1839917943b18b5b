/*
 * Maps a request path to an ApiMethod value using route templates read from controller attributes
 * through reflection, and decides whether a request is an automatic one aimed at a listed
 * endpoint. DefineMethod calls GetRoute for each action it knows, tests the path against those
 * templates in a fixed order and wraps the outcome in an operation result. IsAutoRequest checks a
 * request header, then hands the path to IsApiUseInAutoRequest, which compares it with a lazily
 * built path set. Route lookups run on every DefineMethod call; only the path set is built once.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using ZaldeTec.ApiControllers;
using ZaldeTec.ApiControllers.DataSets;
using ZaldeTec.ApiControllers.Etl;
using ZaldeTec.ApiControllers.Formulas;
using ZaldeTec.ApiControllers.Models;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Operations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ZaldeTec.Infrastructure.Helpers
{
    public static class ApiMethodsMethodHelper
    {
        /// <summary>
        /// Returns Success with ApiMethod.UnSupported when the path is null, empty or matches no
        /// template, and Error when anything inside the try throws, so callers must check the
        /// result state before using the value.
        /// </summary>
        public static IOperationResult<ApiMethod> DefineMethod(string path)
        {
            var apiMethod = ApiMethod.UnSupported;

            try
            {
                if (!string.IsNullOrEmpty(path))
                {
                    // All templates are resolved before any comparison, so a failed lookup for any
                    // listed action turns the whole call into an error even when an earlier branch
                    // would have matched.
                    var dataSetsApi = typeof(DataSetsApiController);
                    var dataConfigsRoute = GetRoute(dataSetsApi, nameof(DataSetsApiController.GetDataConfigsQueryResultAsync));
                    var tablePreviewRoute = GetRoute(dataSetsApi, nameof(DataSetsApiController.GetModelTablePreview));
                    var joinablePreviewRoute = GetRoute(dataSetsApi, nameof(DataSetsApiController.GetJoinablePreview));
                    var calendarCreateRoute = GetRoute(dataSetsApi, nameof(DataSetsApiController.CreateCalendarAsync));
                    var calendarChangeRoute = GetRoute(dataSetsApi, nameof(DataSetsApiController.ChangeCalendarAsync));
                    var dataSetMetaRoute = GetRoute(dataSetsApi, nameof(DataSetsApiController.GetDataSetMetaInformationAsync));
                    var appDataSetsMetaRoute = GetRoute(dataSetsApi, nameof(DataSetsApiController.GetApplicationDataSetsMetaInformation));
                    var etlApi = typeof(EtlApiController);
                    var dataSetSchemasRoute = GetRoute(etlApi, nameof(EtlApiController.GetDataSetSchemasAsync));
                    var dataSourceSchemasRoute = GetRoute(etlApi, nameof(EtlApiController.GetDataSourceSchemasAsync));
                    var dataSourceTablesRoute = GetRoute(etlApi, nameof(EtlApiController.GetDataSourceTablesAsync));
                    var dataSourceDetailsRoute = GetRoute(etlApi, nameof(EtlApiController.GetDwhDataSourceTablesAsync));
                    var etlQFOptionsRoute = GetRoute(etlApi, nameof(EtlApiController.GetFilterOptions));
                    var filterOptionMetaRoute = GetRoute(typeof(FilterOptionsApiController), nameof(FilterOptionsApiController.GetFilterOptions));
                    var model = typeof(ModelsApiController);
                    var saveRelationshipsRoute = GetRoute(model, nameof(ModelsApiController.SaveModelRelationships));
                    var updateRelationshipsRoute = GetRoute(model, nameof(ModelsApiController.UpdateModelRelationships));
                    var relationshipsIndexRoute = GetRoute(model, nameof(ModelsApiController.GetModelRelationshipCompatibilityIndex));
                    var invalidRelationshipsRoute = GetRoute(model, nameof(ModelsApiController.GetInvalidRelationships));
                    var modelInfoRoute = GetRoute(model, nameof(ModelsApiController.GetModelInfo));
                    var exportRoute = GetRoute(typeof(ExportApiController), nameof(ExportApiController.ExportData));
                    var variablesApi = typeof(VariablesApiController);
                    var variableCreateRoute = GetRoute(variablesApi, nameof(VariablesApiController.Create));
                    var variableUpdateRoute = GetRoute(variablesApi, nameof(VariablesApiController.Update));
                    var formulasApi = typeof(FormulasApiController);
                    var formulaCreateRoute = GetRoute(formulasApi, nameof(FormulasApiController.CreateFormula));
                    var formulaUpdateRoute = GetRoute(formulasApi, nameof(FormulasApiController.UpdateFormulaAsync));

                    // Only this first test uses string.Contains; the rest go through
                    // PathContainsRoute. A null dataConfigsRoute would make Contains throw, and
                    // the catch would return that as an error result.
                    if (path.Contains(dataConfigsRoute))
                    {
                        apiMethod = ApiMethod.GetDataConfigsQueryResult;
                    }
                    else if (path.PathContainsRoute(etlQFOptionsRoute))
                    {
                        apiMethod = ApiMethod.GetFilterOptionsEtl;
                    }
                    else if (path.PathContainsRoute(filterOptionMetaRoute))
                    {
                        apiMethod = ApiMethod.GetFilterOptions;
                    }
                    else if (path.PathContainsRoute(tablePreviewRoute))
                    {
                        apiMethod = ApiMethod.GetModelTablePreview;
                    }
                    else if (path.PathContainsRoute(joinablePreviewRoute))
                    {
                        apiMethod = ApiMethod.GetJoinablePreview;
                    }
                    else if (path.PathContainsRoute(dataSourceDetailsRoute))
                    {
                        apiMethod = ApiMethod.GetDwhDataSourceTables;
                    }
                    else if (path.PathContainsRoute(dataSourceTablesRoute))
                    {
                        apiMethod = ApiMethod.GetDataSourceTables;
                    }
                    else if (path.PathContainsRoute(dataSourceSchemasRoute))
                    {
                        apiMethod = ApiMethod.GetDataSourceSchemas;
                    }
                    else if (path.PathContainsRoute(dataSetSchemasRoute))
                    {
                        apiMethod = ApiMethod.GetDataSetSchemas;
                    }
                    else if (path.PathContainsRoute(relationshipsIndexRoute))
                    {
                        apiMethod = ApiMethod.GetModelRelationshipCompatibility;
                    }
                    else if (path.PathContainsRoute(updateRelationshipsRoute))
                    {
                        apiMethod = ApiMethod.PutModelRelationship;
                    }
                    else if (path.PathContainsRoute(saveRelationshipsRoute))
                    {
                        apiMethod = ApiMethod.PostModelRelationship;
                    }
                    else if (path.PathContainsRoute(invalidRelationshipsRoute))
                    {
                        apiMethod = ApiMethod.GetModelInvalidRelationships;
                    }
                    else if (path.PathContainsRoute(modelInfoRoute))
                    {
                        apiMethod = ApiMethod.GetModelInfo;
                    }
                    else if (path.PathContainsRoute(calendarChangeRoute))
                    {
                        apiMethod = ApiMethod.PutCalendar;
                    }
                    else if (path.PathContainsRoute(calendarCreateRoute))
                    {
                        apiMethod = ApiMethod.PostCalendar;
                    }
                    else if (path.PathContainsRoute(exportRoute))
                    {
                        apiMethod = ApiMethod.PostExport;
                    }
                    else if (path.PathContainsRoute(variableUpdateRoute))
                    {
                        apiMethod = ApiMethod.PutVariable;
                    }
                    else if (path.PathContainsRoute(variableCreateRoute))
                    {
                        apiMethod = ApiMethod.PostVariable;
                    }
                    else if (path.PathContainsRoute(formulaUpdateRoute))
                    {
                        apiMethod = ApiMethod.PutFormula;
                    }
                    else if (path.PathContainsRoute(formulaCreateRoute))
                    {
                        apiMethod = ApiMethod.PostFormula;
                    }
                    else if (path.PathContainsRoute(dataSetMetaRoute))
                    {
                        apiMethod = ApiMethod.GetDataSetMetaData;
                    }
                    else if (path.PathContainsRoute(appDataSetsMetaRoute))
                    {
                        apiMethod = ApiMethod.GetApplicationDataSetsMetaData;
                    }
                }
            }
            catch (Exception ex)
            {
                return OperationResult.Error<ApiMethod>(ex);
            }

            return OperationResult.Success(apiMethod);
        }

        /// <summary>
        /// Returns the action's own HTTP method template, not joined to the controller's Route
        /// template; the controller template is used only when the action has none, and null comes
        /// back when both are missing. For example, an action template "preview" on a controller
        /// routed at "api/datasets" yields just "preview".
        /// </summary>
        public static string GetRoute(Type type, string methodName)
        {
            var typeRoute = type.GetCustomAttribute<RouteAttribute>();
            // GetMethod matches public members by name, so an overloaded action name makes it
            // throw, and an action without an HttpMethodAttribute leaves methodRoute null, so
            // reading Template below throws.
            var methodRoute = type.GetMethod(methodName)
                                  .GetCustomAttribute(typeof(Microsoft.AspNetCore.Mvc.Routing.HttpMethodAttribute)) as Microsoft.AspNetCore.Mvc.Routing.HttpMethodAttribute;

            var route = methodRoute.Template;

            if (route is null)
            {
                if (typeRoute is null)
                {
                    return default;
                }

                route = typeRoute.Template;
            }

            return route;
        }

        public static string? GetRouteTemplate<T>() where T : ControllerBase => typeof(T).GetCustomAttribute<RouteAttribute>()?.Template;


        /// <summary>
        /// Built on first access and then shared by all requests, comparing without regard to case.
        /// A controller without a Route template would leave the entry as just "/".
        /// </summary>
        private static readonly Lazy<HashSet<string>> _pathCache = new(() =>
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "/" + GetRouteTemplate<BackgroundProcessesApiController>()
            };
            return set;
        });

        /// <summary>
        /// True only when the X-Request-Mode header is present, its value equals "auto" in any
        /// letter case, and the path is in the auto-request set; the &amp;&amp; chain skips the
        /// path check for requests without the header.
        /// </summary>
        public static bool IsAutoRequest(HttpContext context)
        {
            return context.Request.Headers.TryGetValue("X-Request-Mode", out var value) &&
                   string.Equals(value, "auto", StringComparison.OrdinalIgnoreCase) &&
                   IsApiUseInAutoRequest(context.Request);
        }

        /// <summary>
        /// Needs an exact, case-insensitive match of the whole path, not a prefix, so an extra
        /// segment or trailing slash does not count; the query string is not part of Path. Null or
        /// empty paths return false.
        /// </summary>
        private static bool IsApiUseInAutoRequest(HttpRequest httpRequest)
        {
            var matchFound = false;
            var path = httpRequest.Path.Value;

            if (!string.IsNullOrEmpty(path))
            {
                foreach (var item in _pathCache.Value)
                {
                    if (path.Equals(item, StringComparison.OrdinalIgnoreCase))
                    {
                        matchFound = true;
                        break;
                    }
                }
            }

            return matchFound;
        }
    }
}
