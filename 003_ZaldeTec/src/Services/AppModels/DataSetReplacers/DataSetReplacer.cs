/*
 * Replaces an application's current data set with a target one, reusing the base replacer for the
 * work and changing only how the link between the application and the data set is updated. The
 * override runs the base update first, then clears the link's width and height and marks it as
 * updated on the shared context.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers.DataSets;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.Services.Interfaces.RepositoryService.Filters;

namespace ZaldeTec.Services.AppModels.DataSetReplacers
{
	public sealed class DataSetReplacer : DataSetReplacerBase
	{
		/// <summary>
		/// Passes every dependency to the base class unchanged and adds no state of its own.
		/// </summary>
		public DataSetReplacer(
			Application application,
			DataSet currentDataSet,
			DataSet targetDataSet,
			string userId,
			ZaldeTecDatabaseContext db,
			ICalendarDataSetsService calendarDataSetsService,
			IDataSetsService dataSetsService,
			IModifyExpressionService modifyExpressionService,
			IDashboardItemFieldService dashboardItemFieldService,
			IDimensionFilterService dimensionFilterService,
			IUserSessionManager userSessionManager,
			IStringLocalizer<DataSetsApiController> dataSetLocalizer)
			: base(
				application,
				currentDataSet, 
				targetDataSet,
				userId, 
				db,
				calendarDataSetsService,
				dataSetsService, 
				modifyExpressionService, 
				dashboardItemFieldService, 
				dimensionFilterService,
				userSessionManager,
				dataSetLocalizer)
		{
		}

		override protected async Task<ApplicationDataSet> UpdateApplicationDataSetAsync(
			DataSet currentDataset, 
			DataSet targetDataset, 
			CancellationToken cToken)
		{
			// The base update has to run first because it returns the link entity that the
			// following lines change.
			ApplicationDataSet applicationDataSet = await base.UpdateApplicationDataSetAsync(currentDataset, targetDataset, cToken);

			// The size is cleared rather than carried over from the old data set.
			applicationDataSet.Width = null;
			applicationDataSet.Height = null;

			// Nothing is saved here, so the change is stored only when the same context is saved
			// later.
			_db.Update(applicationDataSet);

			return applicationDataSet;
		}
	}
}
