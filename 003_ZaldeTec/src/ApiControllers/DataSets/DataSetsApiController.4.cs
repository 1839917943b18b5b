/*
 * Serves two read endpoints of the dataset controller. A POST runs a join/union preview of a
 * dataset and returns its rows as column-keyed dictionaries with field metadata. A GET returns the
 * log entries of a data transfer job. Both first load the record and answer 404 when it is
 * missing, then check read access against a dataset id, answering 403 with a localized message.
 * The preview hands querying to GetJoinablePreviewData and maps its failures either to a redirect
 * for obtaining a token or to a 400 carrying the dataset id and the error message.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Responses;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Middlewares;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.DataSets;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.ViewModels.Etl;

#endregion

namespace ZaldeTec.ApiControllers.DataSets
{
    public sealed partial class DataSetsApiController : DataSetsApiControllerBase
    {
        /// <summary>
        /// Get joinable preview dataset by id.
        /// </summary>
    /// <param name="dataSetId">Dataset id</param>
    /// <response code="200">ReturnsData</response>
        /// <response code="404">DatasetIsNotFound</response>
        /// <response code="403">AccessDenied</response>
        [ProducesResponseType(typeof(JoinablePreviewDataSet), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [TraceEventsCollecting]
        [AccessesDescription(ResourceType.DataSet, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        [HttpPost("datasets/joinable/{dataSetId:int}/preview")]
        public async Task<IActionResult> GetJoinablePreview([FromRoute] int dataSetId, [FromBody] TransformationCheckViewModel model, CancellationToken cToken = default)
        {
            // Fields, parameters and the data source with its own parameters are loaded eagerly,
            // so the dataset passed to GetJoinablePreviewData arrives with these navigation
            // properties filled.
            var dataSet = await Db.DataSets
                .Include(i => i.Fields)
                .Include(i => i.Parameters)
                .Include(i => i.DataSource)
                    .ThenInclude(d => d.Parameters)
                .FirstOrDefaultAsync(f => f.Id == dataSetId, cToken);

            if (dataSet == null)
            {
                return NotFound(new ErrorResponse(LocalizerShared["DataSetIsNotFound"].ToString()));
            }
            // Access is checked only after the lookup, so an unknown id yields 404 whatever the
            // caller's rights.
            if (!await AccessCheckerFacade.CheckAsync<DataSet, int>(dataSetId, AllowOperationType.Read, cToken))
            {
                // JsonResult carries no status of its own, so the code is set on the response;
                // without it the error would be sent with 200.
                Response.StatusCode = StatusCodes.Status403Forbidden;
                return new JsonResult(new ErrorResponse(LocalizerShared["AccessDenied"].ToString()));
            }


            QueryData data = null;
            try
            {
                data = await GetJoinablePreviewData(dataSet, model, cToken);
                // String values longer than the allowed length are trimmed before any rows are
                // built from the data.
                data.TrimStringValuesByMaxLength(_traceEventsLogger);
            }
            catch (TokenMissingException exception) when (exception.Action == ActionReceiveToken.Redirect)
            {
                // RedirectPreserveMethod keeps the POST and its body, so after the token endpoint
                // finishes, the callback repeats this same preview call, with the memory key
                // passed along.
                _logger.LogTrace("Redirect to get TGS for external service.");
                return RedirectPreserveMethod($"/api/v0/create-token-to-external-resource?callbackLink=/api/v0/datasets/joinable/{dataSetId}/preview" +
                                   $"&memoryKey={exception.MemoryKey}");
            }
            catch (Exception exception)
            {
                // Every other failure, including a missing database, ends as a 400, and the
                // exception is also recorded on the trace events logger.
                _logger.LogError(exception, "Error occurred while getting preview dataset {DataSetId} data for join/union", dataSetId);
                _traceEventsLogger.Exception = exception;
                string text;
                // Only DatabaseNotExistException gets its own localized message; in both cases the
                // dataset name fills the message's format placeholder.
                if (exception is DatabaseNotExistException)
                {
                    text = string.Format(Localizer["DatabaseNotExist"].Value, dataSet.Name);
                }
                else
                {
                    text = string.Format(Localizer["DatasetContainsError"].Value, dataSet.Name);
                }

                var errorDict = new ErrorResponse(text,
                    new Dictionary<string, string?>() {{"DatasetId", dataSet.Id.ToString()}, { "ErrorDescr", exception.Message } });
                return BadRequest(errorDict);
            }

            var resultList = new List<Dictionary<string, object>>();
            // Row values are positional, so value i belongs to FieldData[i]: fields [Id, Name] and
            // row [5, "a"] give {"Id": 5, "Name": "a"}. Dictionary.Add throws if two fields share
            // a column name.
            foreach (var resultArray in data.QueryResult.Values)
            {
                var dictRow = new Dictionary<string, object>();
                for (int i = 0; i < data.FieldData.Count; i++)
                {
                    dictRow.Add(data.FieldData[i].ColumnName, resultArray[i]);
                }
                resultList.Add(dictRow);
            }

            // Fields is a deferred Select over FieldData and is only enumerated when the response
            // is serialized.
            JoinablePreviewDataSet dr = new JoinablePreviewDataSet()
            {
                Data = new Data()
                {
                    Fields = data.FieldData.Select(s => new PreviewFields()
                    {
                        DataType = s.DataType,
                        Column = s.ColumnName,
                        Alias = s.ColumnAlias,
                        FieldType = s.FieldType
                    }),
                    Result = resultList,
                },
            };

            return Ok(dr);
        }

        /// <summary>
        /// Get data transfer log.
        /// </summary>
        /// <param name="id">Job id.</param>
        /// <response code="200">ReturnData</response>
        /// <response code="404">JobNotFound</response>
        /// <response code="403">AccessDenied</response>
        [HttpGet("dataset/transfers/{id}")]
        [AccessesDescription(ResourceType.DataSet, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> GetDataTransferLog([FromRoute] int id)
        {
            var dataTransferJobInfo = await Db.DataTransferJobInfos.AsNoTracking().FirstOrDefaultAsync(f => f.Id == id);
            if (dataTransferJobInfo == null)
            {
                return NotFound();
            }
            // The job's EtlTableId is checked as a dataset id, so read rights on that dataset
            // grant access to its transfer logs.
            if (!await AccessCheckerFacade.CheckAsync<DataSet, int>(dataTransferJobInfo.EtlTableId, AllowOperationType.Read))
            {
                Response.StatusCode = StatusCodes.Status403Forbidden;
                return new JsonResult(new ErrorResponse(LocalizerShared["AccessDenied"].ToString()));
            }
            // This first log entry only supplies the TransferId; every log sharing that id is then
            // returned. A job with no logs gets an empty list with 200, not 404.
            var jobInfo =  await Db.DataTransferLogs.AsNoTracking().FirstOrDefaultAsync(f => f.DataTransferJobInfo.Id == id);
            if (jobInfo == null)
            {
                return Ok(Enumerable.Empty<DataTransferLogViewModel>());
            }
            var jobs = await Db.DataTransferLogs.AsNoTracking().Where(w => w.TransferId == jobInfo.TransferId)
                .ToListAsync();

            var dataTransferLogsVMs = Mapper.Map<List<DataTransferLogViewModel>>(jobs);
            var user = await UsersService.GetUserByIdAsync(dataTransferJobInfo.UserId);
            // When the job's user no longer exists, the name stored on the job is shown with a
            // deleted suffix.
            var userName = user is not null
                ? user.UserName
                : dataTransferJobInfo.UserName + " (Deleted)";
            dataTransferLogsVMs.ForEach(vm =>
            {
                // Only entries whose User field parses as a GUID are replaced with the resolved
                // name; any other value is kept as it is.
                if (!Guid.TryParse(vm.User, out _))
                {
                    return;
                }
                vm.User = userName;
            });
            // Entries are returned newest first.
            return Ok(dataTransferLogsVMs.OrderByDescending(s => s.TimeStamp));
        }
    }
}
