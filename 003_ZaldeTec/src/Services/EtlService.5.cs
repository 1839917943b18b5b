/*
 * Reads the load schedule of an ETL table and the filter values of a dataset, both returned as
 * operation results instead of thrown errors. The schedule read first loads the table and checks
 * the caller's access. The rule depends on whether the table is a dataset or a section-access
 * table. Only then does it map any stored scheduler onto a view model. Filter values run the
 * dataset's query string, then pass the returned rows to GetFilterOptionsEtlAsync to build the
 * options.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Entities.ETL.LoadScheduler;
using ZaldeTec.Database.Entities.SectionAccess;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.SerializationTypes;
using ZaldeTec.ViewModels.Etl;
using ZaldeTec.ViewModels.Paginator;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Services
{
    public sealed partial class EtlService : Interfaces.IEtlService
    {
        public async Task<IOperationResult<EtlTableSchedulerViewModel>> GetEtlSchedulerAsync(int etlTableId, CancellationToken cToken = default)
        {
            // A missing table ends the call with NotFound before any access check or scheduler
            // lookup.
            EtlTable etlTable = await _db.EtlTables.SingleOrDefaultAsync(x => x.Id == etlTableId, cToken);

            if (etlTable == null)
            {
                return OperationResult.NotFound<EtlTableSchedulerViewModel>();
            }

            if (etlTable is DataSet)
            {
                // Datasets need both Read and Update on themselves; with && the Update check is
                // skipped once Read fails.
                bool datasetAccess = await _accessCheckerFacade.CheckAsync<DataSet, int>(etlTable.Id, AllowOperationType.Read, cToken)
                    && await _accessCheckerFacade.CheckAsync<DataSet, int>(etlTable.Id, AllowOperationType.Update, cToken);
                bool relatedAccess;
                // The second condition differs by kind: a sub-dataset needs Read on its parent
                // dataset in the tree, and any other dataset needs Read on its data source.
                if (etlTable.Type == EtlTableType.SubDataset)
                {
                    SubDatasetTreeNode subDatasetTreeNode = await _db.SubDatasetTreeNodes
                        .Include(n => n.Parent)
                        .SingleOrDefaultAsync(n => n.DatasetId == etlTable.Id, cToken);
                    int? parentDatasetId = subDatasetTreeNode?.Parent?.DatasetId;
                    // If the sub-dataset has no tree node, or the node has no parent, there is no
                    // parent to check, so this condition passes.
                    relatedAccess = !parentDatasetId.HasValue
                        || await _accessCheckerFacade.CheckAsync<DataSet, int>(parentDatasetId.Value, AllowOperationType.Read, cToken);
                }
                else
                {
                    int datasourceId = EtlHelper.GetDataSourceId(etlTable, true);
                    relatedAccess = await _accessCheckerFacade.CheckAsync<DataSource, int>(datasourceId, AllowOperationType.Read, cToken);
                }

                // Both conditions must hold; failing either gives AccessDenied rather than
                // NotFound.
                if (!datasetAccess || !relatedAccess)
                {
                    return OperationResult.AccessDenied<EtlTableSchedulerViewModel>();
                }
            }
            else if (etlTable is SectionAccessTable sectionAccessTable)
            {
                await _usersService.GetCurrentUserIdAsync(cToken);
                // Section-access tables are governed by their application: the caller needs Update
                // on it. Tables of any other kind skip access checks entirely.
                if (!await _accessCheckerFacade.CheckAsync<Application, int>(sectionAccessTable.ApplicationId, AllowOperationType.Update, cToken))
                {
                    return OperationResult.AccessDenied<EtlTableSchedulerViewModel>();
                }
            }

            // Only the first scheduler row matching the table id is used.
            EtlTableLoadScheduler scheduleInDb = await _db.EtlTableLoadSchedulers.FirstOrDefaultAsync(f => f.EtlTableId == etlTableId, cToken);
            switch (scheduleInDb)
            {
                // A section-access scheduler maps to the base view model, which carries no table
                // id and no increment settings.
                case SectionAccessTableLoadScheduler:
                    return OperationResult.Success(new EtlTableSchedulerViewModel
                    {
                        CronExpression = scheduleInDb.CronExpression,
                        Enabled = scheduleInDb.IsEnabled,
                        TimeZone = scheduleInDb.TimeZone,
                    });
                case DataSetLoadScheduler dataSetLoadScheduler:
                    return OperationResult.Success(new DataSetSchedulerViewModel
                    {
                        EtlTableId = etlTableId,
                        CronExpression = scheduleInDb.CronExpression,
                        Enabled = scheduleInDb.IsEnabled,
                        TimeZone = scheduleInDb.TimeZone,
                        IncrementSettings = dataSetLoadScheduler.IncrementalType switch
                        {
                            IncrementalTransferMode.Simple => new ViewModels.Etl.IncrementSettings.SimpleIncrementSettingsViewModel
                            {
                                Type = IncrementalTransferMode.Simple,
                            },
                            IncrementalTransferMode.ByField => new ViewModels.Etl.IncrementSettings.IncrementSettingsWithFieldViewModel
                            {
                                Type = IncrementalTransferMode.ByField,
                                FieldId = dataSetLoadScheduler.IncrementalFieldId.Value,
                            },
                            IncrementalTransferMode.ByFieldAndOffset => new ViewModels.Etl.IncrementSettings.IncrementSettingsWithFieldAndOffsetViewModel
                            {
                                Type = IncrementalTransferMode.ByFieldAndOffset,
                                FieldId = dataSetLoadScheduler.IncrementalFieldId.Value,
                                FieldOffset = dataSetLoadScheduler.IncrementalFieldOffset.Value,
                            },
                            _ => null,
                        },
                    });
                // Reached when no scheduler exists (null) or it is of another type: success with
                // only the table id, so callers see an empty schedule rather than NotFound.
                default:
                    return OperationResult.Success(new DataSetSchedulerViewModel { EtlTableId = etlTableId });
            }
        }

        public async Task<IOperationResult<EtlFilterViewModel>> GetFilterValuesAsync(DataSet dataset, FilterOptionsEtlPaginator filterOptionsEtlPaginator, CancellationToken cToken = default)
        {
            // Both the dataset and its data source must be present; a null throws instead of
            // becoming an error result.
            ArgumentNullException.ThrowIfNull(dataset);
            ArgumentNullException.ThrowIfNull(dataset.DataSource);

            QueryResult queryResult = null;
            // Any exception from running the query, cancellation included, is turned into an Error
            // result.
            try
            {
                queryResult = await GetQueryResultAsync(dataset, filterOptionsEtlPaginator.FilterOptionsEtlInput.QueryString, 100, filterOptionsEtlPaginator.NoCache, cToken);
            }
            catch (Exception ex)
            {
                return OperationResult.Error<EtlFilterViewModel>(ex);
            }

            return await GetFilterOptionsEtlAsync(dataset, filterOptionsEtlPaginator, queryResult.QueryData, cToken);
        }
    }
}
