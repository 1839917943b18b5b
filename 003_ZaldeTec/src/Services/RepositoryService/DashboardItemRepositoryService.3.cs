/*
 * Reads and updates the items of one dashboard. The update first loads the dashboard, throwing if
 * it is missing, then the application's average-score extracts parameter, the dashboard's stored
 * items and the allowed project ids. It then rewrites each incoming item's FlatDataConfig
 * according to which model kind the item was sent with. Saving is handed to
 * DashboardItemPartialService. ClearFlatDataConfig is a static wrapper that keeps only the
 * FlatDataConfigs part of PrepareFlatDataConfig's result.
 */
using System.Collections.Generic;

namespace ZaldeTec.Services.RepositoryService
{
	#region Related imports

	using Database.Entities;
	using Core.Operations;
	using System.Text.Json;
	using System.Threading.Tasks;
	using System.Threading;
	using ViewModels.Dashboard.Item;
    using System.Linq;
    using System;
    using Microsoft.EntityFrameworkCore;
    using AutoMapper;
    using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
    using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;
    using ZaldeTec.Constants.Formulas;
	#endregion

	public sealed partial class DashboardItemRepositoryService
    {
		/// <summary>
		/// Returns every item whose DashboardId matches, or an empty list when none match.
		/// </summary>
		public async Task<List<DashboardItem>> GetAsync(int dashboardId, CancellationToken cToken = default)
			=> await _uow.Repositories.DashboardItemRepository.Query()
				.Where(x => x.DashboardId == dashboardId)
				.ToListAsync(cToken);
        public async Task<OperationResult> UpdateDashboardItemsAsync(
             List<DashboardItemViewModelTyped> dashboardItemsViewModel,
             int dashboardId,
             int applicationId,
             CancellationToken cToken = default)
		{
	        // Failing here stops the update before any item's config is touched.
	        var dashboard = await _uow.Repositories.DashboardRepository.FindAsync(dashboardId)
	                            ?? throw new NotFoundException($"Did not find a dashboard for {dashboardId}", new { DashboardId = dashboardId });
            var averageScoreExtractParameter = await _uow.Repositories.ApplicationParameterRepository.GetParameterByTypeAsync(applicationId, ParameterType.AverageScoreExtracts);
            var dashboardItems = await _uow.Repositories.DashboardItemRepository.Query()
                .Where(y => y.DashboardId == dashboardId)
                .ToListAsync();
            var curProjectIds = _dashboardService.GetAllowedProjectIdsForApp(applicationId, _reportViewerId.Value);

            var getProjectIds = await _dashboardService.GetProjectsForDashboardItemAsync(dashboardId, _reportViewerId.Value, applicationId, cToken);
			foreach (var item in dashboardItemsViewModel)
			{
                var dItems = dashboardItems.Where(y => y.Id == item.Id).FirstOrDefault();

                // for SQL Tabular or Semantic Model. If no new model was requested, we must reattach the old one to the updated item so it is not lost.
                if (item.ConnectParameters.SqlTabularModels == null && item.ConnectParameters.SemanticModels == null)
                {
                    // Each call takes the previous call's result, so all three model kinds are
                    // cleared in turn.
                    item.FlatDataConfig = TypeProperties.UpdateFlatDataConfigWithNullProperty(item.FlatDataConfig, ModelType.SqlBiComboTabular);
                    item.FlatDataConfig = TypeProperties.UpdateFlatDataConfigWithNullProperty(item.FlatDataConfig, ModelType.SemanticModel);
                    item.FlatDataConfig = TypeProperties.UpdateFlatDataConfigWithNullProperty(item.FlatDataConfig, ModelType.DataSet); // WebApi is always SemanticModel

					// Only the first SqlTabularModelAndDim entry supplies the model and dataset
					// names, and only for table items.
					if (item.Type == DashboardItemType.Table && item.SqlTabularModelAndDim != null)
					{
						item.FlatDataConfig = TypeProperties.AddModelAndDimNameToDataConfig(item.FlatDataConfig, item.SqlTabularModelAndDim.First().ModelName, item.SqlTabularModelAndDim.First().DatasetName);

					}
				}

				// With SQL tabular models sent, the semantic model property is cleared. If both
				// kinds are sent, both this branch and the next run, clearing both properties.
				if (item.ConnectParameters.SqlTabularModels != null)
					item.FlatDataConfig = TypeProperties.UpdateFlatDataConfigWithNullProperty(item.FlatDataConfig, ModelType.SemanticModel);

                if (item.ConnectParameters.SemanticModels != null)
                    item.FlatDataConfig = TypeProperties.UpdateFlatDataConfigWithNullProperty(item.FlatDataConfig, ModelType.SqlBiComboTabular);

            }
            // The view models were changed in place above, so the partial service receives the
            // rewritten FlatDataConfig of each item.
            return await _uow.DashboardItemPartialService.UpdateDashboardItemsAsync(dashboardItemsViewModel, curProjectIds, averageScoreExtractParameter.Value);
		}

		public static Dictionary<string, TypeProperties> ClearFlatDataConfig(
			Dictionary<string, TypeProperties> flatDataConfigs,
			Dictionary<string, TypedDataConfig> dataConfigs,
			List<ConditionalFormatViewModel> conditionalFormatViewModels,
			ConditionalDisplayViewModel conditionalDisplayViewModels,
			List<ReferenceLineViewModel> referenceLineViewModels,
			TypedExtraHints extraHints,
			IReadOnlyList<DrillStateProperties>? appliedDrill = null)
		{
			// Any drill state in appliedDrill is passed on to PrepareFlatDataConfig; only the flat
			// configs come back.
			return PrepareFlatDataConfig(flatDataConfigs, dataConfigs, conditionalFormatViewModels, conditionalDisplayViewModels, referenceLineViewModels, extraHints, appliedDrill).FlatDataConfigs;
		}
	}
}
