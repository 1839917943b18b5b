/*
 * Prepares dataset transformations and fields for the data preparation step, and starts data
 * transfer jobs for a transformation-layer table. SaveTextualDatasetsTransformations renders each
 * dataset's transformations as strings through GetTextualTransformations, which formats filters
 * with TransformationExtractFilterTextual and TransformationFilterToText. It then keeps only the
 * matching transformations of the target table, hides formula fields the user did not choose, and
 * updates the dataset through the repository. InitiateDataTransferJobAsync loads the table and its
 * data source, builds an incremental context and an optional backfill window, and checks
 * compatibility with a paired job. It then stores and enqueues the job, and for tables that are
 * updated again it stores the load scheduler and calls Save.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Hangfire.States;
using Microsoft.Extensions.Localization;
using ZALDETEC.Core.Extensions;
using ZALDETEC.Core.Validators;
using ZALDETEC.Database.Entities.DTO;
using ZALDETEC.Monitoring;
using ZALDETEC.Monitoring.Models.Enums;
using ZaldeTec.Core.Exceptions;
using ZaldeTec.DataHandlers.DataSanitizers.Interfaces;
using ZaldeTec.DataHandlers.ETL;
using ZaldeTec.DataHandlers.ETL.Interfaces;
using ZaldeTec.DataHandlers.IncrementalLoad.Interfaces;
using ZaldeTec.Database.Entities.Dashboard;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Core;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.DataHandlers.IncrementalLoad.Concrete.IncrementalContexts.TransformationOptions.Interfaces;
using ZaldeTec.DataHandlers.PowerBi;
using ZaldeTec.DataHandlers.PowerBi.Tools;
using ZaldeTec.Database.Entities.EDW;
using ZaldeTec.Database.Entities.ETL.LoadScheduler;
using ZaldeTec.Database.Entities.Intg;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Serialization.Json.Extensions;
using ZaldeTec.Serialization.Xml;
using ZaldeTec.Services.Security;
using ZaldeTec.ViewModels.Attribute;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.Watchdog.EtlWatchdog.Contracts;
using static ZALDETEC.Core.Utils.LogUtil;
using ZaldeTec.Database.Repositories.Interfaces;
using ZaldeTec.Services.Interfaces;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Database.ParametersOptions;
using ZaldeTec.Database.Entities.Util;
using Microsoft.Extensions.DependencyInjection;
using ZaldeTec.Localization.Resources;
using ZaldeTec.Database.Entities.SecurityPolicies;
using System.ComponentModel.DataAnnotations;
using ZaldeTec.Database.Entities;
using Hangfire;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using ZALDETEC.Core.Enums;
using ZaldeTec.DataHandlers.IncrementalLoad.Comparators.Values;
using ZaldeTec.DataHandlers.IncrementalLoad.Concrete.IncrementalContexts.TransformationOptions;
using ZaldeTec.Database.Entities.Auditing.Performance;
using ZaldeTec.Database.Entities.SchemaMap;
using ZaldeTec.Database.Models;
using ZaldeTec.Database.Repositories;
using ZaldeTec.DataHandlers.IncrementalLoad.IncrementalErrors;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.Services.Auditing;
using ZaldeTec.Services.KeyVaults;
using ZaldeTec.Services.Models;
using si = ZaldeTec.ViewModels.SharedViewModels.SelectItemViewModel;
using de = ZaldeTec.Watchdog.EtlWatchdog.Models.Enums.DataEvent;
using v = ZALDETEC.Core.Constants.Validation;
using ZaldeTec.ViewModels.Etl;
using ZaldeTec.ViewModels.Etl.DataPreparation;
using ZaldeTec.ViewModels.Paginator;
using static ZALDETEC.Core.Utils.CsvUtils;
using static ZALDETEC.Core.Utils.Sanitizer;
using DataColumn = System.Data.DataColumn;
using DataSet = ZaldeTec.Database.Entities.DataSet;

namespace ZaldeTec.Services
{
	public sealed partial class EtlService : IEtlService
	{
		#region DataPreparationJob
		/// <summary>
		/// Keeps a transformation of the dataset with request.DataSetId only when its source
		/// dataset is among request.Datasets and its TextualValue appears in that source's textual
		/// list. Every other transformation is dropped, including one whose source is not in the
		/// request. Kept transformations are retargeted so that their source becomes
		/// request.DataSetId. A formula field sourced from a requested dataset is hidden when its
		/// alias is not a chosen suggestion label, and every field stays in the list.
		/// </summary>
		public async Task SaveTextualDatasetsTransformations(TextualDatasetsTransformationsRequest request)
        {
            // The table is taken from the request's own dataset list, so its transformations and
            // fields are the ones the caller sent, not ones reloaded from storage.
            var etlTable = request.Datasets.FirstOrDefault(ds => ds.Id == request.DataSetId);
            // Maps each requested dataset id to the strings GetTextualTransformations builds for
            // it. ToDictionary throws if the request repeats a dataset id.
            var datasetDict = request.Datasets
                .Select(ds=> new
                {
					DataSetId = ds.Id,
					Transformations = GetTextualTransformations(ds)
                })
                .ToDictionary(x => x.DataSetId, x => x.Transformations);

            List<DataSetTransformation> transformations = new List<DataSetTransformation>();

            foreach (var transformation in etlTable.Transformations)
            {
                // The source id is cast to int to match the dictionary key. A transformation whose
                // source is not a key never reaches the add below.
                if(datasetDict.TryGetValue((int)transformation.TransformationTyped.DataSetIdSource, out var dic))
                {
                    if (!dic.Contains(transformation.TransformationTyped.TextualValue))
                        continue;
                    // Points the kept transformation's parameters at the target dataset so it now
                    // reads from request.DataSetId.
                    transformation.TransformationTyped.TransformationParams.DataSetIdSource = request.DataSetId;
                    transformations.Add(transformation);
                }
            }
            etlTable.Transformations = transformations;

            var stringBuilder = new StringBuilder();
            foreach (var suggestion in request.ChosenSuggestions)
            {
                stringBuilder.Append(suggestion.Label);
                stringBuilder.Append("\n");
            }

            // Each label is followed by a newline, so splitting yields one entry per label plus a
            // trailing empty string: labels A and B give [A, B, ""]. A label that itself contains
            // a newline is split into parts.
            var arrayOfSuggestions = stringBuilder.ToString().Split("\n");

            List<DataSetField> fields = new List<DataSetField>();

            foreach (var field in etlTable.Fields)
            {
                // Only formula-typed fields whose source dataset is part of the request can be
                // hidden, and other fields keep their IsHidden value. Hidden fields stay in the
                // list rather than being removed.
                if (field is {Value: IDataSetFormulaTyped typed} && datasetDict.TryGetValue(Convert.ToInt32(typed.DataSetIdSource), out _))
                {
                    if (!arrayOfSuggestions.Contains(field.FieldAlias))
                        field.IsHidden = true;
                }
                fields.Add(field);
            }
            etlTable.Fields = fields;
            // Persists the filtered transformations and the new field visibility in one dataset
            // update.
            await _etlRepository.UpdateDataSet(etlTable);
        }

        /// <summary>
        /// Comparison filters map to operator symbols, word-like filters map to localized strings
        /// from the dataset resources, and any other value falls back to the enum name.
        /// </summary>
        private string TransformationFilterToText(FilterType filterType)
        {
	        return filterType switch
	        {
		        FilterType.Equal => "=",
		        FilterType.NotEqual => "!=",
		        FilterType.GreaterThan => ">",
		        FilterType.LessThan => "<",
		        FilterType.GreaterThanOrEqual => ">=",
		        FilterType.LessThanOrEqual => "<=",
		        FilterType.Between => _dataSetLocalizer.GetString("TextualTransformationGroupFilter_Between"),
		        FilterType.IsNull => _dataSetLocalizer.GetString("TextualTransformationGroupFilter_IsNull"),
		        FilterType.NotNull => _dataSetLocalizer.GetString("TextualTransformationGroupFilter_NotNull"),
		        FilterType.In => _dataSetLocalizer.GetString("TextualTransformationGroupFilter_In"),
		        FilterType.NotIn => _dataSetLocalizer.GetString("TextualTransformationGroupFilter_NotIn"),
		        FilterType.Smart => _dataSetLocalizer.GetString("TextualTransformationGroupFilter_Like"),
		        FilterType.NotSmart => _dataSetLocalizer.GetString("TextualTransformationGroupFilter_NotLike"),
		        FilterType.Starts => _dataSetLocalizer.GetString("TextualTransformationGroupFilter_Starts"),
		        FilterType.NotStarts => _dataSetLocalizer.GetString("TextualTransformationGroupFilter_NotStarts"),
		        FilterType.Ends => _dataSetLocalizer.GetString("TextualTransformationGroupFilter_Ends"),
		        FilterType.NotEnds => _dataSetLocalizer.GetString("TextualTransformationGroupFilter_NotEnds"),
		        _ => filterType.ToString(),
	        };
        }

        /// <summary>
        /// Renders a filter as its join, the bracketed column, the operator and the quoted
        /// comma-joined values. For Join AND, alias Price, GreaterThan and values 10 and 20 the
        /// result is AND ([Price] &gt; "10, 20"). The alias is used over the column name, and a
        /// null value list gives empty quotes.
        /// </summary>
        private string TransformationExtractFilterTextual(TransformFilter tf)
        {
	        return $"{tf.Join} ([{tf?.ColumnAlias ?? tf?.ColumnName}] {TransformationFilterToText(tf.FilterType)} \"{ string.Join(", ", tf?.Values ?? new List<string>())}\")";
        }

		/// <summary>
		/// Looks a field up by alias and returns that same alias, so the result is either
		/// columnName itself or null when no field has it.
		/// </summary>
		private string GetColumnAliasFromDataSetFields(string columnName, DataSet dataSet)
		{
			return dataSet.Fields.FirstOrDefault(f => f.ColumnAlias == columnName)?.ColumnAlias;
		}

		/// <summary>
		/// Translates a column name into the alias of the first field with that name, or null when
		/// none matches.
		/// </summary>
		private string GetColumnAliasFromDataSetFieldsColumnName(string columnName, DataSet dataSet)
		{
			return dataSet.Fields.FirstOrDefault(f => f.ColumnName == columnName)?.ColumnAlias;
		}

		/// <summary>
		/// Builds the strings that SaveTextualDatasetsTransformations compares TextualValue
		/// against. The checks run in order and most branches continue once they match, so one
		/// transformation can add more than one string (a descriptor and its ToString), and the
		/// list may hold duplicates.
		/// </summary>
		private List<string> GetTextualTransformations(DataSet dataSet)
        {
            var result = new List<string>();
            foreach (var t in dataSet.Transformations)
            {
                // A valid transformation whose column still exists in the dataset is identified by
                // its name alone and skips every check below.
                if (t.IsValid && dataSet.Fields.Any(f =>f.ColumnName == t.TransformationTyped?.ColumnName))
                {
                    result.Add($"{t.Name}");
                    continue;
                }
				if (t.TransformationTyped is NewColumnsTransformation newColumnsTransformation)
                {
					// The descriptor combines the source id, the left dataset id, the count of
					// relation fields, the operation type, the rendered filters and each new
					// column written as aggregate(column).
					result.Add($"DsId[{t.TransformationTyped.DataSetIdSource}]LJ[{t.TransformationParams.DataSetIdLeft}][{t.TransformationParams?.RelationFieldsIds?.Length}][{newColumnsTransformation.OperationType}]Filters{string.Join(", ", newColumnsTransformation.Filters.Select(TransformationExtractFilterTextual))} [{string.Join(", ", newColumnsTransformation.NewColumns.Select(c => c.AggregateFunction + "(" + c.ColumnName + ")"))}]");
				    continue;
                }

                if (t.TransformationTyped is FilterTransformation filterTransformation)
                {
	                // The filter descriptor is always added. When no filter targets the alias of
	                // the transformation's column, the loop falls through to the later checks
	                // instead of continuing.
	                result.Add($"DsId[{t.TransformationTyped.DataSetIdSource}]Filters{string.Join(", ", filterTransformation.Filters.Select(TransformationExtractFilterTextual))}");
					var columnAlias = GetColumnAliasFromDataSetFieldsColumnName(t.TransformationTyped.ColumnName, dataSet);
					if (filterTransformation.Filters.Any(f => f.ColumnAlias == columnAlias))
					{
						result.Add($"{t.TransformationTyped}");
						continue;
					}
				}

				if (t.TransformationTyped is SortedSetTransformation sortedSetTransformation)
                {
	                // The order-and-column descriptor is added first. ToString is added, and the
	                // loop continues, only when the column exists among the fields; otherwise the
	                // later checks still run.
	                result.Add($"DsId[{t.TransformationTyped.DataSetIdSource}]OB[{(sortedSetTransformation as IRelationTyped)?.OrderBy}][{sortedSetTransformation.ColumnName}]");
					if (dataSet.Fields.Any(f => f.ColumnName == t.TransformationTyped.ColumnName))
                    {
						result.Add($"{t.TransformationTyped}");
						continue;
					}
				}

				// Pre-calculated relations are described by their column and flag and skip the
				// OrderBy check below.
				if (t.TransformationTyped is RelationTransformation relationTransformation1 && relationTransformation1.PreCalculatedRelationField)
				{
					result.Add($"DsId[{t.TransformationTyped.DataSetIdSource}]PCR[{relationTransformation1.ColumnName}][{relationTransformation1.PreCalculatedRelationField}]");
					continue;
				}

				// Any other relation-typed transformation is described only when its OrderBy names
				// an existing field column.
				if (t.TransformationTyped is IRelationTyped relationTransformation2 && dataSet.Fields.Any(f => f.ColumnName == t.TransformationTyped.OrderBy))
                {
	                result.Add($"DsId[{t.TransformationTyped.DataSetIdSource}]OB[{relationTransformation2.OrderBy}][{relationTransformation2.ColumnName}]");
					result.Add($"{t.TransformationTyped}");
					continue;
                }

				// A primary column permutation lists its aliases, and a null alias list renders as
				// empty brackets. A transformation that matches no branch adds nothing.
				if (t.TransformationTyped is ColumnPermutationTransformation columnPermutationTransformation && columnPermutationTransformation.PrimaryDataSet)
				{
					result.Add($"DsId[{t.TransformationTyped.DataSetIdSource}]Cols[{string.Join(", ", columnPermutationTransformation.ColumnAlias ?? Enumerable.Empty<string>())}]");
				}
            }
            return result;
		}

        #endregion DataPreparationJob

        /// <summary>
        /// Returns an error result when the table or its data source is missing, and a Show result
        /// when the backfill dates cannot be converted or the load period is NeverUpdate. When the
        /// paired job is incompatible it returns an EtlIncompatibleDataModel result that carries
        /// the stored job.
        /// </summary>
        public async Task<IOperationResult> InitiateDataTransferJobAsync(DataSetSchedulerViewModel inputModel, CancellationToken cToken)
        {
            var context = "EtlService.InitiateDataTransferJobAsync";
            var etlTableId = inputModel.EtlTableId;
            var userId = inputModel.UserId;
            
            var etlTable = await _etlRepository.GetEtlTable(etlTableId);
            if (etlTable == null)
                return OperationResult.Error($"Etl table s id-em {etlTableId} nije pronađena u transformacionom sloju!");

            var dataSource = await _etlRepository.GetDataSourceFromEtlId(etlTableId);
            if (dataSource == null)
                return OperationResult.Error("Data source nije pronadjen za ovu tabelu!");

            var incrementalContext = _incrementalHandler.PrepareIncrementalContext(etlTable, userId);

            var timeZoneHelsinki = TimeZoneInfo.FindSystemTimeZoneById("Europe/Helsinki");

            // A backfill window is set only when backfill is requested and both period strings are
            // non-blank. Otherwise the context keeps whatever PrepareIncrementalContext gave it.
            if (inputModel.IsBackfill && !string.IsNullOrWhiteSpace(inputModel.BackfillStartPeriod) &&
                !string.IsNullOrWhiteSpace(inputModel.BackfillEndPeriod))
            {
                var backfillPeriodResult =
                    await _incrementalDataProvider.ConvertStringsToDateTime(dataSource.Id,
                        inputModel.BackfillStartPeriod, inputModel.BackfillEndPeriod, cToken);

                if (backfillPeriodResult.Result == null)
                    return OperationResult.Show(backfillPeriodResult.FailMessage);

                // The converted dates are marked as UTC and shifted to Europe/Helsinki time. A
                // 10:00 UTC start becomes 12:00 or 13:00 local time, depending on daylight saving.
                incrementalContext.BackfillStartPeriod = TimeZoneInfo.ConvertTimeFromUtc(
                    DateTime.SpecifyKind(backfillPeriodResult.Result.BackfillStartPeriod, DateTimeKind.Utc),
                    timeZoneHelsinki);

                incrementalContext.BackfillEndPeriod = TimeZoneInfo.ConvertTimeFromUtc(
                    DateTime.SpecifyKind(backfillPeriodResult.Result.BackfillEndPeriod, DateTimeKind.Utc),
                    timeZoneHelsinki);
            }

            // The paired job lookup is started here but awaited only after the scheduler
            // configuration and job info are built, so it may still be running while those steps
            // execute.
            var pairedJobTask = _etlRepository.GetPairedJob(etlTable.EtlForwardTableId, userId, cToken);

            // The scheduler configuration is prepared before the compatibility check, so it is
            // built even on paths that never store it.
            var schedulerConfiguration = await _incrementalHandler.PrepareSchedulerConfigurationAsync(
                incrementalContext,
                inputModel.SchedulerType,
                inputModel.IsBackfill,
                etlTable.EtlForwardTableId,
                etlTable.UsesFileUpload,
                cToken);

            var dataTransferJobInfo = CreateDataTransferJobInfo(
                etlTable,
                dataSource.Id,
                inputModel.IsBackfill,
                userId,
                inputModel.DataTransferDescription);

            Task<OpResult> checkCompatibilityTask = null;
            
            if (pairedJobTask != null)
            {
                var pairedJob = await pairedJobTask;
                checkCompatibilityTask = _incrementalHandler.CheckCompatibilityAsync(incrementalContext, pairedJob, cToken);
            }

            if (checkCompatibilityTask != null)
            {
                _logger.LogDebug(context, "Check compatibility");
                
                var modifications = await checkCompatibilityTask;
                if (!modifications.IsOk)
                {
                    _logger.LogDebug(context, "Compatibility issue found");
                    
                    // An incompatible job is stored without being run or scheduled, and the
                    // compatibility task is passed along with it. The stored result is returned as
                    // Data.
                    dataTransferJobInfo.RunNow = false;
                    dataTransferJobInfo.DateScheduled = null;

                    return new OperationResult
                    {
                        Message = modifications.Message,
                        Success = false,
                        Type = ResultMessageType.EtlIncompatibleDataModel,
                        Data = await _etlRepository.AddDataTransferJobAsync(dataTransferJobInfo, null, null, checkCompatibilityTask)
                    };
                }
            }

            // A compatible job is stored before it is enqueued, and Task.CompletedTask takes the
            // place of the compatibility task.
            await _etlRepository.AddDataTransferJobAsync(dataTransferJobInfo, null, null, Task.CompletedTask);

            _logger.LogDebug(context, "try to enqueue the data transfer job on the priority");
            
            var enqueuedDataTransferJobInfo = await _hFHandler.EnqueueDataTransferJobAsync(dataTransferJobInfo);
            
            // A null from the enqueue call is reported as the data source being disabled for
            // transfer. The job already added above is not removed here.
            if (enqueuedDataTransferJobInfo == null)
            {
                var errorMessage = $"Data source '{dataSource.UniqueSystemName}' je onemogućen za data transfer!";
                _logger.LogDebug(context, "enqueue failed! reason: {R}", errorMessage);
                return OperationResult.Error(errorMessage);
            }
            
            _logger.LogDebug(context, "enqueue success!");

            // A table that never updates gets only the initial run: no scheduler is stored, and
            // Save is not reached on this path.
            if (schedulerConfiguration.LoadScheduler.LoadPeriodType == EtlTablePeriodType.NeverUpdate)
                return OperationResult.Show("Initial run for the transformation layer never update has been enqueued!");
            
            _logger.LogDebug(context, "store the scheduler config");
            
            // The stored scheduler is attached to the enqueued job info, and the Save that follows
            // persists both changes.
            enqueuedDataTransferJobInfo.EtlTableLoadScheduler = await _etlRepository.AddEtlTableLoadScheduler(schedulerConfiguration, cToken);
            
            _logger.LogDebug(context, "store the changes");
            
            await _etlRepository.Save(cToken);

            return OperationResult.Show("Data transfer and the corresponding scheduler job are enqueued!");
        }
	}
}
