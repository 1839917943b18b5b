using Microsoft.EntityFrameworkCore;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Infrastructure.Extensions;

public static class ApplicationExtensions
{
	public static Application GetApplicationForReplace(this Application destApp, Application publishedApp, ZaldeTecDatabaseContext dbContext)
	{
		// Personal-library bookmarks are removed before CopyRelations moves this list onto
		// destApp, so they are never carried over.
		publishedApp.FilterBookmarks?.RemoveAll(x => x.Type == FilterBookmarkType.Personal);

		if (publishedApp.Dashboards != null)
		{
			foreach (var newDash in publishedApp.Dashboards)
			{
				// A published dashboard points back to the destination dashboard it came from
				// through OriginalId. Unmatched dashboards are moved over as they are.
				var oldDash = destApp.Dashboards?.FirstOrDefault(d => d.Id == newDash.OriginalId);

				if (oldDash != null)
				{
					UpdateDashboardItems(oldDash, newDash, dbContext);

					// This must follow UpdateDashboardItems. The items are now the published ones,
					// and their actions still point at published dashboards, which are retargeted
					// to the destination dashboards those were copied from.
					UpdateNavigationToDashboardActions(oldDash.Items, destApp.Dashboards, dbContext);

					newDash.FilterBookmarks.ForEach(x => {
						x.Dashboard = oldDash;
						x.DashboardId = oldDash.Id;
					});
					oldDash.Name = newDash.Name;
					oldDash.Description = newDash.Description;
					oldDash.Icon = newDash.Icon;
					oldDash.IsPublic = newDash.IsPublic;
					oldDash.OwnerId = newDash.OwnerId;
					oldDash.SortOrder = newDash.SortOrder;
					oldDash.Type = newDash.Type;
					oldDash.FilterBookmarks = newDash.FilterBookmarks;

					// The published dashboard gets a fresh list so the moved bookmarks are
					// referenced by oldDash alone.
					newDash.FilterBookmarks = new List<FilterBookmark>();


					// OriginalId is cleared on both kept and moved dashboards, so none keeps a
					// link to another dashboard.
					oldDash.OriginalId = 0;
					oldDash.Application = destApp;
					oldDash.ApplicationId = destApp.Id;
				}
				else
				{
					newDash.OriginalId = 0;
					newDash.Application = destApp;
				}
			}

		}

		CopyRelations(destApp, publishedApp);

		destApp.Icon = publishedApp.Icon;
		destApp.FlatGraphConfigs = publishedApp.FlatGraphConfigs;
		destApp.Name = publishedApp.Name;
		destApp.Description = publishedApp.Description;

		return destApp;
	}

	private static void UpdateDashboardItems(Dashboard oldDash, Dashboard newDash, ZaldeTecDatabaseContext dbContext)
	{
		// Navigation actions are loaded with the old items so they are tracked when the items are
		// removed. Nothing is saved here; the caller commits.
		var oldDashItems = dbContext.DashboardItems
			.Include(p => p.NavigationAction)
			.Where(p => p.DashboardId == oldDash.Id).ToList();

		var newDashItems = dbContext.DashboardItems
			.Where(p => p.DashboardId == newDash.Id)
			.ToList();

		dbContext.DashboardItems.RemoveRange(oldDashItems);
		oldDash.Items = newDashItems;
	}

	private static void UpdateNavigationToDashboardActions(List<DashboardItem> items, List<Dashboard> dashboards, ZaldeTecDatabaseContext dbContext)
	{
		foreach (var item in items)
		{
			List<NavigationAction> dashboardItemActions = default;
			switch (item.GraphType)
			{
				case GraphType.image:
					dashboardItemActions = dbContext.DashboardItemNavigationActions
						.Include(navigationAction => navigationAction.DashboardItemImageViewSettings)
						.ThenInclude(imageViewSettings => imageViewSettings!.DashboardItemBaseViewSettings)
						.Include(navigationAction => navigationAction.Dashboard)
						.Where(navigationAction => navigationAction.DashboardItemImageViewSettings!
							.DashboardItemBaseViewSettings!.DashboardItemId == item.Id)
						.ToList();
					break;
				case GraphType.button:
					dashboardItemActions = dbContext.DashboardItemNavigationActions
						.Include(navigationAction => navigationAction.DashboardItemButtonViewSettings)
						.ThenInclude(itemButtonViewSettings => itemButtonViewSettings!.DashboardItemBaseViewSettings)
						.Include(navigationAction => navigationAction.Dashboard)
						.Where(navigationAction => navigationAction.DashboardItemButtonViewSettings!
							.DashboardItemBaseViewSettings!.DashboardItemId == item.Id)
						.ToList();
					break;
			}

			// Only image and button items are looked up. Other graph types leave the list null and
			// keep their actions.
			if (dashboardItemActions is { Count: > 0 })
			{
				dashboardItemActions.ForEach(p =>
				{
					// An action whose dashboard has no destination counterpart keeps its current
					// target.
					var dash = dashboards.FirstOrDefault(dash =>
						p.Dashboard != null && p.Dashboard.OriginalId == dash.Id);
					if (dash != null)
					{
						p.DashboardId = dash.Id;
						p.Dashboard = dash;
					}
				});

				item.NavigationAction = dashboardItemActions;
			}
		}
	}

	private static void CopyRelations(Application destApp, Application? publishedApp)
	{
		CopyApplicationGroupsRelations(destApp, publishedApp);
		CopyFilterBookmarksRelations(destApp, publishedApp);
		CopyApplicationDataSetsRelations(destApp, publishedApp);
		CopyApplicationDataSourcesRelations(destApp, publishedApp);
		CopyExpressionApplicationReferencesRelations(destApp, publishedApp);
	}

	private static void CopyApplicationGroupsRelations(Application destApp, Application? publishedApp)
	{
		// The published entities themselves are moved, not copied, and they replace destApp's
		// list. A null publishedApp or list leaves the property null.
		destApp.ApplicationGroups = publishedApp?.ApplicationGroups?.Select(x =>
		{
			x.Application = destApp;
			x.ApplicationId = destApp.Id;
			return x;
		}).ToList();
	}

	private static void CopyFilterBookmarksRelations(Application destApp, Application? publishedApp)
	{
		destApp.FilterBookmarks = publishedApp?.FilterBookmarks?.Select(x =>
		{
			x.Application = destApp;
			x.ApplicationId = destApp.Id;
			return x;
		}).ToList();
	}

	private static void CopyApplicationDataSetsRelations(Application destApp, Application? publishedApp)
	{
		destApp.ApplicationDataSets = publishedApp?.ApplicationDataSets?.Select(x =>
		{
			x.Application = destApp;
			x.ApplicationId = destApp.Id;
			return x;
		}).ToList();
	}

	private static void CopyApplicationDataSourcesRelations(Application destApp, Application? publishedApp)
	{
		destApp.ApplicationDataSources = publishedApp?.ApplicationDataSources?.Select(x =>
		{
			x.Application = destApp;
			x.ApplicationId = destApp.Id;
			return x;
		}).ToList();
	}

	private static void CopyExpressionApplicationReferencesRelations(Application destApp, Application? publishedApp)
	{
		destApp.ExpressionApplicationReferences = publishedApp?.ExpressionApplicationReferences?.Select(
			(ExpressionApplicationReference x) => {
				x.Application = destApp;
				x.ApplicationId = destApp.Id;
				return x;
			}).ToList();
	}
}
