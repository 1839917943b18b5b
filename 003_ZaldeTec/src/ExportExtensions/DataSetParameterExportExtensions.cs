/*
 * Converts a data set parameter entity into its export view through AutoMapper.
 * DataSetExportExtensions calls it once for every parameter of a data set.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using DataSetParameter = ZaldeTec.Database.Entities.DataSetParameter;
using DataSetParameterExportView = ZaldeTec.ViewModels.Application.AppExportModels.DataSetParameterExportView;

namespace ZaldeTec.ExportExtensions;

public static class DataSetParameterExportExtensions
{
    /// <summary>
    /// The mapped view is returned unchanged.
    /// </summary>
    public static DataSetParameterExportView Export(this DataSetParameter dataSetParameter, IMapper mapper, ExportSettingsEnum settings = default)
    {
        return mapper.Map<DataSetParameterExportView>(dataSetParameter);
    }
}
