/*
 * Builds an import preview for the first application in an export payload. It narrows the payload
 * to that application, collects its non-intermediate data sets and looks each one up by name among
 * existing data sets. Each exported and existing pair becomes an ImportPreviewDataSetDto, whose
 * IsValidExistingDataSet flag marks whether the existing data set can be reused. The DTOs then go
 * to GenerateImportPreviewResult; an aborted or failed lookup is returned instead, and exceptions
 * are logged and returned as an error result.
 */
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Services.ApplicationServices.ApplicationImporting;
using ZaldeTec.Services.Interfaces.ApplicationServices;
using ZaldeTec.ViewModels.Application.AdminPageViewModels;
using ZaldeTec.ViewModels.Application.AppExportModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Services.ApplicationServices
{
    public sealed partial class ApplicationImporter
    {
        /// <inheritdoc cref="IApplicationImporter.GetImportPreviewAsync"/>
        public async Task<IOperationResult<ApplicationImportPreviewResponseModel>> GetImportPreviewAsync(
            ApplicationsExportViewModel applicationsExportView,
            bool isApplicationCopy,
            string fileName,
            CancellationToken cToken)
        {
            try
            {
                if (!applicationsExportView.ApplicationViews.Any())
                {
                    OperationResult.NotFound(new
                        Exception(_localizer["ApplicationIsNotFound"].ToString())
                    );
                }

                var appExportView = applicationsExportView.ApplicationViews[0];

                //оставляем только из списка json одно приложение, которое пытаются импортировать
                applicationsExportView.FilterByApplicationIds(appExportView.Id.ToArraySingleElement());

                // Pairs every data set with its owning data source so later checks can read the
                // source's category and id; intermediate ETL tables are left out of the preview.
                var dataSets = applicationsExportView.DataSourceViews
                    .SelectMany(ds => ds.DataSetViews.Select(dataSet => new { dataSource = ds, dataSet }))
                    .Where(d => d.dataSet.Type != ZaldeTec.Core.Enums.EtlTableType.Intermediate)
                    .ToArray();

                var result = new List<ImportPreviewDataSetDto>();
                var dataSetNames = dataSets.Select(s => s.dataSet.Name).ToArray();
                // Names are the lookup key; on success the result maps each found name to its
                // existing data set, which is read below with TryGetValue.
                var operationResult = await GetDataSetsByNamesAsync(dataSetNames, cToken);
                switch (operationResult.Status)
                {
                    case StatusOperation.Aborted:
                        return OperationResult.Abort<ApplicationImportPreviewResponseModel>();
                    case StatusOperation.Exception:
                        return OperationResult.Error<ApplicationImportPreviewResponseModel>(operationResult.Exception);
                    case StatusOperation.Success:
                        foreach (var datasource in dataSets)
                        {
                            var dataSet = datasource.dataSet;
                            // A name with no match leaves existDataSet at its default, so the DTO
                            // records that nothing exists yet.
                            operationResult.Result.TryGetValue(dataSet.Name, out var existDataSet);
                            result.Add(new ImportPreviewDataSetDto(existDataSet, datasource.dataSource, dataSet));
                        }
                        // When every exported data set has a match, the set is judged as a whole,
                        // so either all entries become valid or none do.
                        if (result.TrueForAll(e => e.ExistDataSet != null))
                        {
                            // This is the id of the first CSV-file data source in the export, or
                            // null if there is none; existing direct data sets are accepted when
                            // they sit on a source with this id.
                            var dwhId = result
                                .Where(ds => ds.DataSourceExportView.Category == ZaldeTec.Core.Enums.DataSourceCategory.FileCsv)
                                .Select(ds => (int?)ds.DataSourceExportView.Id)
                                .FirstOrDefault();

                            if (result.All(ds => !ds.ExistDataSet.IsDirect))
                            {
                                result.ForEach(x => x.IsValidExistingDataSet = true);
                            }

                            else if (dwhId is not null && result.All(ds => ds.ExistDataSet.DataSourceId == dwhId))
                            {
                                result.ForEach(x => x.IsValidExistingDataSet = true);
                            }

                            else if (dwhId is not null && result.Any(ds => ds.ExistDataSet.DataSourceId == dwhId) &&
                                     result.All(ds => ds.ExistDataSet.DataSourceId == dwhId || !ds.ExistDataSet.IsDirect))
                            {
                                result.ForEach(x => x.IsValidExistingDataSet = true);
                            }

                            else if (result.All(ds => ds.ExistDataSet.IsDirect) &&
                                     result.Select(ds => ds.ExistDataSet.DataSourceId).Distinct().Count() == 1)
                            {
                                result.ForEach(x => x.IsValidExistingDataSet = true);
                            }
                        }
                        else
                        {
                            // When some names are unmatched, only data sets that are non-direct
                            // both in the export and in their existing match are marked valid.
                            result.Where(ds => !ds.DataSetExportView.IsDirect && ds.ExistDataSet is { IsDirect: false })
                                .ToList()
                                .ForEach(x => x.IsValidExistingDataSet = true);
                        }

                        return GenerateImportPreviewResult(result, appExportView, fileName);
                    default:
                        // The catch block below logs this exception and returns it as an error
                        // result.
                        throw new NotSupportedException($"Unexpected status {operationResult.Status} for dataSets: {string.Join(", ", dataSetNames)}");
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Ошибка при получении предпросмотра импорта приложения");
                return OperationResult.Error<ApplicationImportPreviewResponseModel>(e);
            }
        }
    }
}
