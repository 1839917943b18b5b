/*
 * Keeps the single top-N setting of a dashboard item in step with what the caller sends, and
 * separately checks whether a sort setting points at a given repository field.
 * SaveAppliedDashboardItemTopAsync reads the item's stored top-N rows and then creates, deletes or
 * updates. Create and update turn the top-N settings into a system measure field, store that field
 * through the field service, then write the top-N row keyed by the field's id. All writes run
 * under one ambient TransactionScope opened by the save method, and nothing commits until its
 * Complete. SortPropertiesComparer is an independent static helper used for sort matching.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Interface;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Enums;
using ZaldeTec.Repositories.Extension;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.RepositoryModel.Interface;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.RepositoryService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Transactions;

namespace ZaldeTec.Services.RepositoryService
{
    public static class SortPropertiesComparer
    {
        /// <summary>
        /// SortProperties가 repository field(Dimension/IMeasure)을 가르키는지 비교
        /// </summary>
        public static bool Equals(ISortProperties property, IFieldRepositoryModel field)
        {
            // A null property, or a property whose kind differs from the field's kind (dimension
            // against measure), falls to default and yields false.
            switch (property)
            {
                case SortDimensionProperties dimensionProp when field is DimensionRepositoryModel dimensionModel:
                    return CompareDimension(dimensionProp, dimensionModel);
                case SortMeasureFormulaProperties measureProp when field is IMeasureRepositoryModel measureModel:
                    return CompareMeasure(measureProp, measureModel);
                default:
                    return false;
            }
        }

        private static bool CompareDimension(SortDimensionProperties property, DimensionRepositoryModel field)
        {
            // All four checks must hold, evaluated left to right; Id.HasValue is tested before the
            // first entry of DataSetFieldIds is read. Title comparison is ordinal, so "Sales" and
            // "sales" do not match.
            return property.Type == TypePropertiesValue.field &&
                   string.Equals(property.Title, field.Title, StringComparison.Ordinal) &&
                      property.Id.HasValue && field.DataSetFieldIds[0] == property.Id.Value;
        }

        private static bool CompareMeasure(SortMeasureFormulaProperties property, IMeasureRepositoryModel field)
        {
            if (property.Type != TypePropertiesValue.formula)
                return false;

            // Public measures match on expression id alone, ignoring title and formula; a null,
            // zero or negative Id never matches.
            if (field is PublicMeasureRepositoryModel)
                return property.Id is > 0 && property.Id == field.ExpressionId;

            // Other measures need equal title (case-sensitive) and SQL mode, while the formula
            // ignores case, so "SUM(x)" matches "sum(X)".
            return string.Equals(property.Title, field.Title, StringComparison.Ordinal) &&
                   property.IsSqlMode == field.IsSqlMode &&
                   string.Equals(property.Formula, field.Formula, StringComparison.OrdinalIgnoreCase);
        }
    }
    public sealed class DashboardItemTopService : IDashboardItemTopService
    {
        private readonly IGetExpressionService _getExpressionService;
        private readonly IDashboardItemTopNRepository _dashboardItemTopNRepository;
        private readonly IDashboardItemFieldService _dashboardItemFieldService;
        private readonly ITraceEventsLogger<TraceEventsLog> _traceLogger;

        public DashboardItemTopService(IGetExpressionService getExpressionService,
            IDashboardItemFieldService dashboardItemFieldService,
            IDashboardItemTopNRepository dashboardItemTopNRepository,
            ITraceEventsLogger<TraceEventsLog> traceLogger)
        {
            _getExpressionService = getExpressionService;
            _dashboardItemFieldService = dashboardItemFieldService;
            _dashboardItemTopNRepository = dashboardItemTopNRepository;
            _traceLogger = traceLogger;
        }

        /// <summary>
        /// A null property means the top-N setting should be removed; the outcome is always an
        /// OperationResult, never a thrown exception.
        /// </summary>
        public async Task<OperationResult> SaveAppliedDashboardItemTopAsync(IDataTopN? property,
            int dashboardItemId,
            int applicationId,
            CancellationToken cToken = default)
        {
            try
            {
                var list = await _dashboardItemTopNRepository.GetAllWhereAsync(new TopNRepositoryFilter
                {
                    DashboardItemId = new() { Equal = dashboardItemId }
                }, cToken);

                // Nothing stored and nothing requested: return before any transaction is opened.
                if (list.Count == 0 && property is null)
                    return OperationResult.Success();

                // The read above runs outside this scope. Any return before Complete disposes it
                // uncompleted, so writes made by the helpers are rolled back.
                using var transactionScope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);

                if (list.Count == 0 && property is not null)
                {
                    //create
                    var createResult = await CreateTopAsync(property, dashboardItemId, applicationId, cToken);
                    // Only an Exception status aborts; any other status from a helper is treated
                    // as success and the transaction commits.
                    if (createResult.Status == StatusOperation.Exception)
                        return OperationResult.Error(createResult.Exception);
                }
                else if (property is null)
                {
                    //delete
                    var deleteResult = await DeleteTopAsync(list[0].DashboardItemFieldId, cToken);
                    // The field id is taken from the first stored row; removing that field is left
                    // entirely to the field service.
                    if (deleteResult.Status == StatusOperation.Exception)
                        return OperationResult.Error(deleteResult.Exception);
                }
                else
                {
                    //update
                    var updateResult = await UpdateTopAsync(property, dashboardItemId, applicationId, cToken);
                    // Update is given the dashboard item id, not the stored row; the matching
                    // top-N row is found again inside UpdateTopAsync.
                    if (updateResult.Status == StatusOperation.Exception)
                        return OperationResult.Error(updateResult.Exception);
                }

                transactionScope.Complete();
                return OperationResult.Success();
            }
            catch (Exception ex)
            {
                // Exceptions from the repository, the helpers or the scope end up here as an error
                // result.
                return OperationResult.Error(ex);
            }
        }
        /// <summary>
        /// Get TopN entities of dashboard item by filter (matching filter properties)
        /// </summary>
        public async Task<OperationResult<List<TopNRepositoryModel>>> GetAllWhereAsync(
            TopNRepositoryFilter filter,
            CancellationToken cToken = default)
        {
            // The trace scope is named "DashboardItemTopService.GetAllWhereAsync" and closes when
            // the method returns.
            using var tScope = _traceLogger.DeriveTraceEventsLogScope(nameof(DashboardItemTopService) + "." + nameof(GetAllWhereAsync));
            try
            {
                var list = await _dashboardItemTopNRepository.GetAllWhereAsync(filter, cToken);
                // An empty result is reported as NotFound rather than success with an empty list,
                // so callers must treat NotFound as "no rows".
                return list.Count == 0
                    ? (OperationResult<List<TopNRepositoryModel>>)OperationResult.NotFound()
                    : OperationResult.Success(list);
            }
            catch (Exception ex)
            {
                return (OperationResult<List<TopNRepositoryModel>>)OperationResult.Error(ex);
            }
        }

        private async Task<OperationResult> CreateTopAsync(IDataTopN property,
                int dashboardItemId,
                int applicationId,
                CancellationToken cToken = default)
        {
            // With the default Required option this scope joins the save method's ambient
            // transaction, so its Complete alone commits nothing.
            using var transactionScope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);
            var field = await MapToRepositoryFieldAsync(property, dashboardItemId);
            var topN = new TopNRepositoryModel
            {
                Count = property.Count,
                MergeOther = property.MergeOther,
                OtherAlias = property.OtherAlias,
                SortType = property.SortType
            };

            // The field is written first because the top-N row stores the new field's id as
            // DashboardItemFieldId.
            var fieldResult = await _dashboardItemFieldService.CreateDashboardItemFieldAsync(
                new(field, applicationId), cToken);

            if (fieldResult.Status == StatusOperation.Exception)
                return OperationResult.Error(fieldResult.Exception);

            topN.DashboardItemFieldId = fieldResult.Result.Id;

            // Exceptions from this write are not caught here; they reach the save method's catch
            // and roll back the field insert.
            await _dashboardItemTopNRepository.CreateAsync(topN, cToken);
            transactionScope.Complete();
            return OperationResult.Success();
        }
        private async Task<OperationResult> UpdateTopAsync(IDataTopN property,
            int dashboardItemId,
            int applicationId,
            CancellationToken cToken = default)
        {
            using var transactionScope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);
            var field = await MapToRepositoryFieldAsync(property, dashboardItemId);
            var topN = new TopNRepositoryModel
            {
                Count = property.Count,
                MergeOther = property.MergeOther,
                OtherAlias = property.OtherAlias,
                SortType = property.SortType
            };

            var fieldResult = await _dashboardItemFieldService.UpdateItemFieldAsync(
                new(field, applicationId), cToken);

            if (fieldResult.Status == StatusOperation.Exception)
                return OperationResult.Error(fieldResult.Exception);

            //update topN
            topN.DashboardItemFieldId = fieldResult.Result.Id;

            // The existing top-N row is located through the id of the field just updated.
            var topNResult = await _dashboardItemTopNRepository.GetAllWhereAsync(new()
            {
                DashboardItemFieldId = new() { Equal = topN.DashboardItemFieldId }
            }, cToken);
            // No top-N row for that field is reported as an error, which makes the save method
            // return before Complete and roll back.
            if (topNResult.Count == 0)
                return OperationResult.Error(new InvalidOperationException(
                    $"TopNRepositoryModel for DashboardItemFieldId {topN.DashboardItemFieldId} does not exist."));
            // The stored row's own Id is the key; the new values come from the freshly built
            // model.
            await _dashboardItemTopNRepository.UpdateAsync(topNResult[0].Id, topN, cToken);
            transactionScope.Complete();
            return OperationResult.Success();
        }
        /// <summary>
        /// Returns the field service's result directly; the top-N repository is not called here.
        /// </summary>
        private Task<OperationResult> DeleteTopAsync(int dashboardItemFieldId,
                CancellationToken cToken = default) =>
            _dashboardItemFieldService.DeleteFieldAsync(dashboardItemFieldId, cToken);

        //Map top property/model to Field model
        private Task<IMeasureRepositoryModel> MapToRepositoryFieldAsync(IDataTopN topN, int dashboardItemId)
        {
            // The cast uses as, so only a DataTopNMeasureFormula carries its data into the
            // mapping.
            var field = (topN as DataTopNMeasureFormula).MapToIFieldRepositoryModel();

            FillSystemFields(field, dashboardItemId);
            // No asynchronous work occurs; the field is wrapped in an already completed task.
            return Task.FromResult(field);
        }

        /// <summary>
        /// Mutates the field in place, tying it to the dashboard item and marking it as a system
        /// measure so it is stored as a system field.
        /// </summary>
        private void FillSystemFields(IMeasureRepositoryModel field, int dashboardItemId)
        {
            field.DashboardItemId = dashboardItemId;
            field.IsSystem = true;

            field.MeasureType = Core.Enums.DataConfigs.MeasureType.System;
        }
    }
}
