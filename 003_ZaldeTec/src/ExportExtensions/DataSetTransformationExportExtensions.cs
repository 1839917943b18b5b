/*
 * Converts a data set transformation entity into its export view through AutoMapper.
 * DataSetExportExtensions calls it for each transformation when it exports a data set.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using DataSetTransformation = ZaldeTec.Database.Entities.DataSetTransformation;
using DataSetTransformationExportView = ZaldeTec.ViewModels.Application.AppExportModels.DataSetTransformationExportView;

namespace ZaldeTec.ExportExtensions;

public static class DataSetTransformationExportExtensions
{
    /// <summary>
    /// The output depends only on the mapping profile.
    /// </summary>
    public static DataSetTransformationExportView Export(this DataSetTransformation dataSetTransformation, IMapper mapper, ExportSettingsEnum settings = default)
    {
        return mapper.Map<DataSetTransformationExportView>(dataSetTransformation);
    }
}
