/*
 * Turns a graph result and an export configuration into DataForExport; callers also supply a
 * localizer and the names of hidden columns.
 */
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.ViewModels.Export;
using Microsoft.Extensions.Localization;

namespace ZaldeTec.Export.DataExportPreparers;

public interface IDataExportPreparer
{
	DataForExport PrepareData(BaseGraphResult graphResult, ExportDataConfigViewModelOld exportConfig,
		IStringLocalizer<SharedResource> stringLocalizer, string[] hiddenColumnsNames);
}
