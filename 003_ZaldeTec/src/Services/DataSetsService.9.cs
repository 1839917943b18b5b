/*
 * Finds the first data set linked to an application and uses it to choose which data sets to
 * return. If it is direct and its data source is not an external model, the result is the other
 * data sets of that same source. Otherwise the result is every readable data set that is
 * non-direct or backed by an external model. Trigger-type tables are left out on both paths. A
 * not-found, success or exception outcome each writes its own security audit record, and
 * exceptions become an error result instead of propagating.
 */
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Security.Claims;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

using AutoMapper;

using ZaldeTec.Audit;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Database.Entities;
using DataSet = ZaldeTec.Database.Entities.DataSet;
using ZaldeTec.SerializationTypes.Requests.DataSet;
using ZaldeTec.SerializationTypes.Responses.Common;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Database.Entities.ETL;

namespace ZaldeTec.Services;

public sealed partial class DataSetsService : IDataSetsService
{
	public async Task<IOperationResult<DataBodyResponse<List<ReplaceDataSetResponse>>>> GetDataSetsByApplicationIdAsync(Guid appId, CancellationToken cancellationToken)
	{
		IOperationResult<DataBodyResponse<List<ReplaceDataSetResponse>>> result;
		try
		{
			Application? application = await _appRepo.GetAppAsync(appId, cancellationToken);
			// Loads the link row with its data set, that data set's source, and the source's data
			// sets with their fields. This lets the direct branch map the siblings without another
			// query. Only the first matching link is used.
			DataSet? fda = (await _db.ApplicationDataSets.Include((ApplicationDataSet applicationDataSet) => applicationDataSet.DataSet).ThenInclude((DataSet dataSet) => dataSet.DataSource).ThenInclude((DataSource dataSource) => dataSource.DataSets)
				.ThenInclude((DataSet dataSet) => dataSet.Fields)
				.FirstOrDefaultAsync((ApplicationDataSet f) => f.ApplicationId == application.Id, cancellationToken))?.DataSet;
			if (fda == null)
			{
				await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.DataSetReceived, ImportanceLevel.Warn, "DataSet", null, null, null, ResultMessage.Failed.ToString(), "DataSet is not found");
				return global::ZaldeTec.Core.Operations.OperationResult.NotFound(new Exception($"{_dataSetLocalizer["DataSetNotFound"]}:"), (DataBodyResponse<List<ReplaceDataSetResponse>>)null);
			}
			var response = DataBodyResponse.Create(new List<ReplaceDataSetResponse>());
			// This data set only picks the branch. The else branch does not depend on which data
			// set it is.
			if (fda.IsDirect && fda.DataSource.Category != DataSourceCategory.ExternalModel)
			{
				response.Data = _mapper.Map<List<ReplaceDataSetResponse>>(fda.DataSource.DataSets.Where((DataSet x) => x.Type != EtlTableType.Trigger));
			}
			else
			{
				// The access checker's queryable limits results to data sets the caller may read.
				// The filters and the Fields include run in the database.
				var accessible = await (await _accessCheckerFacade.GetAccessibleResourcesAsync<DataSet, int>(AllowOperationType.Read, cancellationToken))
					.Where(w => !w.IsDirect || w.DataSource.Category == DataSourceCategory.ExternalModel)
					.Where(w => w.Type != EtlTableType.Trigger)
					.Include(x => x.Fields)
					.ToListAsync(cancellationToken);
				response.Data = _mapper.Map<List<ReplaceDataSetResponse>>(accessible);
			}
			// The record names the linking data set, even though the response may list many.
			await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.DataSetReceived, ImportanceLevel.Info, "DataSet", fda.Name, fda.Id.ToString(), null, ResultMessage.Success.ToString(), $"Received all datasets for application (appId: {application.ExternalId})");
			result = global::ZaldeTec.Core.Operations.OperationResult.Success(response);
		}
		catch (Exception exception)
		{
			await _auditService.AddSecurityAuditRecordErrorAsync(SecurityLoggableAction.DataSetReceived, "DataSet", null, null, null, exception.Message);
			result = global::ZaldeTec.Core.Operations.OperationResult.Error<DataBodyResponse<List<ReplaceDataSetResponse>>>(exception);
		}
		return result;
	}
}
