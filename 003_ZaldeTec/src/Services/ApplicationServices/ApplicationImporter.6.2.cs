/*
 * Builds an import preview for a single application from an export model: it trims the export to
 * its first application, pairs each non-root data set with its data source, looks up existing data
 * sets by the same names, and marks which existing ones may be reused before passing the list to
 * GenerateImportPreviewResult. Lookup failures and aborts become operation results, and any thrown
 * exception is logged and returned as an error result.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.ViewModels.Application.AppExportModels;
using ZaldeTec.Core.Operations;
using ZaldeTec.Models;
using ZaldeTec.Services.ApplicationServices.ApplicationImporting;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Application.AdminPageViewModels;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Services.ApplicationServices;

public sealed partial class ApplicationImporter
{
	public async Task<IOperationResult<ApplicationImportPreviewResponseModel>> ImportPreviewAsync(
		string fileName,
		ApplicationsExportViewModel applicationsExportView,
		CancellationToken cToken
	)
	{
		try
		{
			if (!applicationsExportView.ApplicationViews.Any())
			{
				OperationResult.NotFound(new Exception(_localizer["ApplicationIsNotFound"].ToString()));
			}

			//cut to one Application
			ApplicationExportView appExportView = applicationsExportView.ApplicationViews[0];
			// The filtering runs before data sets are collected, so the collection below reads the
			// already filtered export.
			applicationsExportView.FilterByApplicationIds(appExportView.Id.ToArraySingleElement());

			var dataSetViews = applicationsExportView.DataSourceViews
				.SelectMany(ds => ds.DataSetViews.Select(dataSet => new { dataSource = ds, dataSet }))
				.Where(d => d.dataSet.Type != EtlTableType.SubDatasetsRoot)
				.ToArray();

			IOperationResult<Dictionary<string, DataSet>> dataSetsResult =
				await FetchDatasetsByNamesAsync(dataSetViews.Select(s => s.dataSet.Name).ToArray(), cToken);

			switch (dataSetsResult.Status)
			{
				case StatusOperation.Success:
					var importDataSets = new List<ImportPreviewDataSetDto>();
					foreach (var dataSetDto in dataSetViews)
					{
						var dataSetView = dataSetDto.dataSet;
						// A name with no match leaves existDataSet null, which the checks below
						// treat as nothing to reuse.
						dataSetsResult.Result.TryGetValue(dataSetView.Name, out var existDataSet);
						importDataSets.Add(new ImportPreviewDataSetDto(existDataSet, dataSetDto.dataSource, dataSetView));
					}

					// When every set is matched, all are reusable only if none are direct, or all
					// are direct on one data source; direct sets on sources 5 and 7 give two
					// distinct ids, so none are marked.
					if (importDataSets.TrueForAll(e => e.ExistDataSet is not null))
					{
						if (importDataSets.All(ds => !ds.ExistDataSet.IsDirect))
						{
							importDataSets.ForEach(x => x.IsValidExistingDataSet = true);
						}
						else if (importDataSets.All(ds => ds.ExistDataSet.IsDirect)
						         && importDataSets.Select(ds => ds.ExistDataSet.DataSourceId).Distinct().Count() == 1)
						{
							importDataSets.ForEach(x => x.IsValidExistingDataSet = true);
						}
					}
					else
					{
						// With any set unmatched, only pairs where both the exported and the
						// existing set are non-direct are marked reusable.
						importDataSets
							.Where(ds => !ds.DataSetExportView.IsDirect && ds.ExistDataSet is { IsDirect: false })
							.ToList()
							.ForEach(x => x.IsValidExistingDataSet = true);
					}

					return GenerateImportPreviewResult(importDataSets, appExportView, fileName);
				// Case order does not matter in a C# switch, so Exception and Aborted still reach
				// their own cases below.
				default:
					throw new NotSupportedException(
						$"Unexpected status {dataSetsResult.Status} for dataSets: {string.Join(", ", dataSetViews.Select(s => s.dataSet.Name))}");
				case StatusOperation.Exception:
					return OperationResult.Error<ApplicationImportPreviewResponseModel>(dataSetsResult.Exception);
				case StatusOperation.Aborted:
					return OperationResult.Abort<ApplicationImportPreviewResponseModel>(null);
			}
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Ошибка при получении предпросмотра импорта приложения");
			return OperationResult.Error<ApplicationImportPreviewResponseModel>(ex);
		}
	}
}
