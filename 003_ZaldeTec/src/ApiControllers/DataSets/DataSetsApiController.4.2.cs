/*
 * Handles a POST that returns preview rows of one data set, for setting up a join or union. The
 * data set is loaded with its fields, parameters and data source parameters, and the caller's read
 * access is checked. The data set and the posted transformation model then go to
 * GetJoinablePreviewData. A missing external token becomes a redirect and any other failure
 * becomes a 400; on success the positional rows are turned into column-keyed dictionaries and
 * returned with the field descriptions.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.ApiControllers.Etl;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Responses;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Middlewares;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.ResourcesAuth.RawData;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Etl;

namespace ZaldeTec.ApiControllers.DataSets
{
    public sealed partial class DataSetsApiController
    {
        [HttpPost("datasets/joinable/{dataSetId:int}/preview")]
        [ProducesResponseType(typeof(ZaldeTec.SerializationTypes.DataSets.JoinablePreviewDataSet), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [TraceEventsCollecting]
        [AccessesDescription(Models.Enums.ResourceType.DataSet, Models.Enums.AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> GetJoinablePreview([FromRoute] int dataSetId, [FromBody] TransformationCheckViewModel model, CancellationToken cToken = default)
        {
            // The lookup runs before the access check, so an unknown id gives 404 whatever the
            // caller's rights.
            var dataSet = await Db.DataSets.Include(i => i.Fields).Include(i => i.Parameters)
               .Include(i => i.DataSource)
               .ThenInclude(d => d.Parameters)
               .FirstOrDefaultAsync(f => f.Id == dataSetId, cToken);

            if (dataSet == null)
                return NotFound(new ErrorResponse(LocalizerShared["DataSetIsNotFound"].ToString()));

            if (!await ResourceService.IsResourceAccessible(User, Models.Enums.ResourceType.DataSet, dataSetId.ToString(),
                ZaldeTecOperations.Read, false, default))
            {
                // The status is set on Response directly, and the body is written as JSON with
                // that 403 code.
                Response.StatusCode = 403;
                return new JsonResult(new ErrorResponse(LocalizerShared["AccessDenied"].ToString()));
            }

            ZaldeTec.SerializationTypes.QueryData queryData = null;
            try
            {
                queryData = await GetJoinablePreviewData(dataSet, model, cToken);
                // String values are trimmed inside the try, so a failure while trimming is also
                // reported as a 400.
                queryData.TrimStringValuesByMaxLength();
            }
            catch (TokenMissingException e) when (e.Action == Models.Enums.ActionReceiveToken.Redirect)
            {
                lyt.LogTrace("Redirect to get TGS for external service.");
                // The redirect keeps the POST method and body, so this endpoint can be called
                // again after the token is created; memoryKey passes on the key carried by the
                // exception.
                return RedirectPreserveMethod($"/api/v0/create-token-to-external-resource?callbackLink=/api/v0/datasets/joinable/{dataSetId}/preview&memoryKey={e.MemoryKey}");
            }
            catch (Exception e)
            {
                lyt.LogError(e, "Error occurred while getting preview dataset {DataSetId} data for join/union", dataSetId);
                lyy.Exception = e;
                // A missing database gets a message formatted with the data set name, and every
                // other error gets a generic message; the raw exception text always goes back in
                // Params as ErrorDescr.
                var errorDescr = e is DatabaseNotExistException
                    ? string.Format(Localizer["DatabaseNotExist"].Value, dataSet.Name)
                    : Localizer["DatasetContainsError"].Value;
                return BadRequest(new ErrorResponse(errorDescr)
                {
                    Params = new()
                    {
                        { "DatasetId", dataSet.Id.ToString() },
                        { "ErrorDescr", e.Message }
                    }
                });
            }

            var queryResult = new List<Dictionary<string, object>>();
            foreach (var row in queryData.QueryResult.Values)
            {
                var rowData = new Dictionary<string, object>();
                // Row cells are matched to FieldData by position: fields [Id, Name] with row [5,
                // "A"] give {Id: 5, Name: "A"}. Column names must be distinct, because
                // Dictionary.Add throws on a repeated key.
                for (var i = 0; i < queryData.FieldData.Count; i++)
                {
                    rowData.Add(queryData.FieldData[i].ColumnName, row[i]);
                }

                queryResult.Add(rowData);
            }

            var result = new ZaldeTec.SerializationTypes.DataSets.JoinablePreviewDataSet
            {
                Data = new()
                {
                    Fields = queryData.FieldData.Select(s => new ZaldeTec.SerializationTypes.DataSets.PreviewFields
                    {
                        DataType = s.DataType,
                        Column = s.ColumnName,
                        Alias = s.ColumnAlias,
                        FieldType = s.FieldType,
                    }),
                    Result = queryResult
                }
            };

            return Ok(result);
        }
    }
}
