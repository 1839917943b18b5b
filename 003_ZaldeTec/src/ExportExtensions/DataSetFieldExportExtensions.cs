/*
 * Converts a data set field entity into its export view through AutoMapper.
 * DataSetExportExtensions uses it once for each field.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using DataSetField = ZaldeTec.Database.Entities.DataSetField;
using DataSetFieldExportView = ZaldeTec.ViewModels.Application.AppExportModels.DataSetFieldExportView;

namespace ZaldeTec.ExportExtensions;

public static class DataSetFieldExportExtensions
{
    /// <summary>
    /// The mapper's result is returned directly.
    /// </summary>
    public static DataSetFieldExportView Export(this DataSetField dataSetField, IMapper mapper, ExportSettingsEnum settings = default)
    {
        return mapper.Map<DataSetFieldExportView>(dataSetField);
    }
}
