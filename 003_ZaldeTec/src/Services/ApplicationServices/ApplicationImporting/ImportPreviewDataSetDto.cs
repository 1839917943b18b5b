/*
 * Pairs an exported dataset and its optional datasource with an optional stored dataset entity,
 * for showing an import preview.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.ViewModels.Application;
using System.Linq.Expressions;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.Services.ApplicationServices.ApplicationImporting;

internal record ImportPreviewDataSetDto(ZaldeTec.Database.Entities.DataSet? ExistDataSet,
    DataSourceExportView? DataSourceExportView,
    DataSetExportView DataSetExportView)
{
    /// <summary>
    /// A settable flag, separate from ExistDataSet, that the record itself never computes.
    /// </summary>
    public bool IsValidExistingDataSet { get; set; }
}
