/*
 * Exports a data set by mapping its own fields and then exporting its parameters, fields and
 * transformations one item at a time into new lists.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.ExportExtensions;

public static class DataSetExportExtensions
{
    public static DataSetExportView Export(this DataSet dataSet, IMapper mapper, ExportSettingsEnum settings = default)
    {
        // The three list assignments below run after mapping and overwrite any values the profile
        // gave those properties.
        var exportView = mapper.Map<DataSetExportView>(dataSet);

        // map parameters
        exportView.ParameterViews = dataSet.Parameters.Select(p => p.Export(mapper)).ToList();

        // map fields
        exportView.FieldViews = dataSet.Fields.Select(field => field.Export(mapper)).ToList();

        // map transformations
        exportView.TransformationViews = dataSet.DataSetTransformations.Select(t => t.Export(mapper)).ToList();

        return exportView;
    }
}
