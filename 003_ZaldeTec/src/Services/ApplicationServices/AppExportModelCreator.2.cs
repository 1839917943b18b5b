/*
 * Declares private result records for the export model creator, each pairing a dictionary of
 * dashboard item export views keyed by int with a set of int sort ids.
 */
using ZaldeTec.Services.Interfaces.ApplicationServices;
using ZaldeTec.ViewModels.Application.AppExportModels;
using System.Collections.Generic;

namespace ZaldeTec.Services.ApplicationServices
{
    public sealed partial class AppExportModelCreator : IAppExportModelCreator
    {
        #region private

        private sealed partial record PivotSettingsForExportResult(
            Dictionary<int, List<DashboardItemPivotDataSettingsExportView>> ExportModelsDictionary,
            HashSet<int> SortIds);

        /// <summary>
        /// Unlike the pivot result, each key here maps to a single heat map view, not a list.
        /// </summary>
        private sealed record HeatMapSettingsForExportResult(
            Dictionary<int, DashboardItemHeatMapDataSettingsExportView> ExportModelsDictionary,
            HashSet<int> SortIds);

        #endregion
    }
}
