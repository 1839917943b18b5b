/*
 * Exports a data source by mapping it and then exporting each of its data sets with
 * DataSetExportExtensions, which in turn exports their parameters, fields and transformations.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using DataSource = ZaldeTec.Database.Entities.DataSource;
using DataSourceExportView = ZaldeTec.ViewModels.Application.AppExportModels.DataSourceExportView;

namespace ZaldeTec.ExportExtensions;

public static class DataSourceExportExtensions
{
    public static DataSourceExportView Export(this DataSource dataSource, IMapper mapper, ExportSettingsEnum settings = default)
    {
        // DataSetViews is assigned after this call, so it overwrites the profile's value. A null
        // DataSets collection makes Select throw.
        var exportView = mapper.Map<DataSourceExportView>(dataSource);

        // map dataset
        exportView.DataSetViews = dataSource.DataSets.Select(ds => ds.Export(mapper, settings)).ToList();

        return exportView;
    }
}
