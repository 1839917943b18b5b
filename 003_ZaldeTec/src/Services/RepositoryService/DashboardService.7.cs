/*
 * Synchronises dashboard categories and their dashboards with the database, and serves related
 * reads. The reads load a dashboard graph for cloning, compute favourite dashboards from visit
 * records, look up a category by Cognos folder and read folder names marked unsubscribable. The
 * manual path runs inside a transaction: it first stages dashboards not yet stored in a new
 * application, then checks and updates each stored dashboard, saving after each one. The Cognos
 * path filters the incoming dashboards and resolves their metadata outside the transaction. Inside
 * it, matched dashboards are parked in the "default" category, then updated or added, and
 * cache-view build jobs are scheduled; access results cached for the request are cleared only on
 * success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZaldeTec.Constants.AspNet;
using ZaldeTec.Core;
using ZaldeTec.Core.ExtensibilityPoints;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.DatabaseContext;
using ZaldeTec.Database.DatabaseContext.Abstractions;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Base.Interfaces;
using ZaldeTec.Database.Entities.DataConfigsAdditional;
using ZaldeTec.Database.Entities.DataConfigsAdditional.Interfaces;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ViewSettings;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Access.Checkers.Interfaces;
using ZaldeTec.Services.Access.Models.DataForAccessCheckingContexts;
using ZaldeTec.Services.Access.Models.Results;
using ZaldeTec.Services.Base.Query.Models.RequestModels;
using ZaldeTec.Services.Base.Query.Models.ResponseModels;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Models;
using ZaldeTec.Services.Models.Dashboards;
using ZaldeTec.Services.RepositoryService.Base.Models;

namespace ZaldeTec.Services.RepositoryService
{
	public sealed partial class DashboardService
	{
		/// <summary>
		/// Returns a no-tracking graph of one dashboard, or null when the id is absent. Only items
		/// whose DeleteDateTime is null are loaded, each with its actions and their button and
		/// image view settings.
		/// </summary>
		public async Task<Dashboard?> GetDashboardForCloneAsync(int dashboardId, CancellationToken cToken = default)
		{
			return await _db.Dashboard.AsNoTracking()
				.Include(d => d.Application)
				.Include(d => d.DashboardParamItemCollection).ThenInclude(c => c.DashboardParamItems)
				.Include(d => d.DashboardCollection
					.Where(c => c.DeleteDateTime == null))
				.ThenInclude(p => p.DashboardItemActions)
				.ThenInclude(p => p.DashboardItemButtonViewSettings)
				.Include(d => d.DashboardCollection
					.Where(c => c.DeleteDateTime == null))
				.ThenInclude(p => p.DashboardItemActions)
				.ThenInclude(p => p.DashboardItemImageViewSettings)
				.Where(d => d.Id == dashboardId)
				.OrderBy(d => d.SortOrder)
				.FirstOrDefaultAsync(cToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Copies actions of type 0 that point at a button or image view settings id used as a key
		/// in either dictionary. Each is stored as a new bookmark action.
		/// </summary>
		public async Task CloneButtonAndImageActionsAsync(
			ICollection<DashboardItem> dashboardItemCollection,
			Dictionary<int, DashboardItemButtonViewSettings> newButtonViewSettingsOrigIds,
			Dictionary<int, DashboardItemImageViewSettings> newImageSettingsOrigIds,
			CancellationToken cToken = default)
		{
			// The Keys.Contains calls are translated into IN lists, so the filtering happens in
			// the database.
			var originalActions = await _db.DashboardItemAction.AsNoTracking()
				.Where(action =>
					(action.DashboardItemActionType == 0
					 && ((action.DashboardItemButtonViewSettingsId.HasValue
						 && newButtonViewSettingsOrigIds.Keys.Contains(action.DashboardItemButtonViewSettingsId.Value))
					 || (action.DashboardItemImageViewSettingsId.HasValue
						 && newImageSettingsOrigIds.Keys.Contains(action.DashboardItemImageViewSettingsId.Value))))).ToListAsync(cToken);

			// Returning here avoids an empty AddRange and SaveChanges round trip.
			if (originalActions.Count == 0)
				return;

			var bookmarkActions = originalActions.Select(action => new DashboardItemBookmarkAction()
			{
				Base64Title = action.Base64Title,
				Base64RedirectUrl = action.Base64RedirectUrl,
				DashboardItemActionType = action.DashboardItemActionType,
				DashboardButtonState = action.DashboardButtonState,
				ExecuteConditionFormulaSourceCode = action.ExecuteConditionFormulaSourceCode,
				DashboardItemButtonViewSettingsId = action.DashboardItemButtonViewSettingsId != null &&
													newButtonViewSettingsOrigIds.ContainsKey(
														action.DashboardItemButtonViewSettingsId.Value)
					? action.DashboardItemButtonViewSettingsId.Value
					: null,
				DashboardItemImageViewSettingsId = action.DashboardItemImageViewSettingsId != null &&
												   newImageSettingsOrigIds.ContainsKey(action
													   .DashboardItemImageViewSettingsId.Value)
					? action.DashboardItemImageViewSettingsId.Value
					: null,
			}).ToList();

			// AddRangeAsync only starts tracking the new rows; nothing is written until the
			// SaveChangesAsync call that follows.
			await _db.DashboardItemBookmarkActions.AddRangeAsync(bookmarkActions,
				cToken);
			await _db.SaveChangesAsync(cToken);
		}

		/// <summary>
		/// Builds favourite entries from the current user's visit rows. A dashboard qualifies when
		/// those loaded visits for it carry at least three distinct usernames.
		/// </summary>
		public async Task<List<FavouriteDashboard>> GetFavouriteDashboardsAsync()
		{
			// The null-forgiving User! assumes an authenticated request; the visits are loaded
			// into memory for the counting below.
			var dashboardVisits = await _db.DashboardVisits
				.Where(d => d.Username == _httpContextScope.User!.UserName)
				.ToListAsync();

			// When no visit references a dashboard, an empty list is returned and no further
			// queries run.
			if (!dashboardVisits.Any(d => d.DashboardId != null))
				return new List<FavouriteDashboard>();

			// This query is deferred; it is enumerated when the Contains in the next EF query is
			// translated.
			var uniqueDashboardIds = dashboardVisits.Where(d => d.DashboardId != null)
				.DistinctBy(d => d.DashboardId).Select(d => d.DashboardId!.Value);

			var dashboards = await _db.Dashboard.Where(d => uniqueDashboardIds.Contains(d.Id)).ToListAsync();

			// For example, visits to dashboard 5 by a, b and c give 3 distinct names and qualify,
			// while visits by a, a and b give 2 and do not.
			var favouriteDashboardIds = dashboards.Select(d => d.Id).Where(id =>
				dashboardVisits.Where(visit => visit.DashboardId == id)
					.Select(visit => visit.Username).Distinct().Count() >= 3);

			var favouriteDashboards = new List<Dashboard>();
			favouriteDashboards.AddRange(dashboards.Where(d => favouriteDashboardIds.Contains(d.Id)));

			var applicationIds = favouriteDashboards.Select(d => d.ApplicationId).Distinct();

			var applications = await _db.Application.Where(a => applicationIds.Contains(a.Id)).ToListAsync();

			// The result is keyed by the Dashboard instance, and the indexer below throws if a
			// favourite is missing from it.
			var applicationsDic = await GetApplicationNamesForDashboardsAsync(favouriteDashboards);

			var result = new List<FavouriteDashboard>();

			foreach (var favouriteDashboard in favouriteDashboards)
			{
				// The visit count is stored as a string. IsForClone runs one extra clone query per
				// favourite and is true when that dashboard is found.
				result.Add(new FavouriteDashboard()
				{
					Dashboard = favouriteDashboard,
					ApplicationName =
						applicationsDic[favouriteDashboard],
					DashboardVisitCount = dashboardVisits.Where(v => v.DashboardId == favouriteDashboard.Id).ToList()
						.Count.ToString(),
					IsForClone = (await GetDashboardForCloneAsync(favouriteDashboard.Id).ConfigureAwait(false)) != null
				});
			}

			return result;
		}

		/// <summary>
		/// Loads the category for a Cognos folder together with only the locales whose language
		/// number is the enum value plus one. For example, value 0 keeps language number 1. Returns
		/// null when no category matches.
		/// </summary>
		public async Task<DashboardCategory?> GetDashboardCategoryAsync(CognosFolders cognosFolder)
		{
			var cflId = (int)cognosFolder + 1;

			return await _db.DashboardCategory.Include(x => x.CognosFolderLocales.Where(f => f.LanguageNumber == cflId))
				.FirstOrDefaultAsync(d => d.CognosFolder == cognosFolder);
		}

		/// <summary>
		/// Runs inside the transactional wrapper, described by the label passed after the lambda.
		/// It stages new dashboards first and then returns the result of updating the existing
		/// ones.
		/// </summary>
		public Task<IOperationResult<string, WhatWriterError>> UpdateCategoryForManualDashboardsAsync(
			IEnumerable<VersionFileDashboard> dashboards,
			DashboardCategory category) =>
			PerformSimpleTransactionModifyingOperationAsync(async cToken =>
			{
				// Keys ignore case, so two dashboards whose DataSetName differs only in case make
				// ToDictionary throw.
				var datasetCollection = dashboards
					.ToDictionary(d => d.Dashboard.DataSetName, StringComparer.OrdinalIgnoreCase);
				// DistinctBy keeps the first related content for each exact name before the
				// case-insensitive dictionary is built.
				var dropdownCollection = dashboards
					.SelectMany(d => d.Dashboard.DashboardRelatedCognosContentCollection)
					.DistinctBy(r => r.Name)
					.ToDictionary(r => r.Name, StringComparer.OrdinalIgnoreCase);
				var dashboardNames = dashboards.Select(d => d.Dashboard.Name);

				var availableCategoryGroups = await _db.DashboardCategoryGroup
					.Where(x => x.DashboardCategoryId == category.Id)
					.Include(g => g.DataSetCollection)
					.Include(g => g.DropdownCollection)
					.Include(g => g.BannerCollection)
					.ToListAsync(cToken);
				// Only dashboards of the ManualDashboards application with one of the incoming
				// names are matched, keyed by name; duplicate names make ToDictionaryAsync throw.
				var existingDashboards = await _db.Dashboard
					.Where(d => d.ApplicationId == (int)WellknownApplications.ManualDashboards &&
								dashboardNames.Contains(d.Name))
					.Include(d => d.Category)
					.ToDictionaryAsync(d => d.Name, cToken);
				// FirstAsync throws when no AgConnect row exists; its connection string feeds the
				// data-config assertions.
				var agConnectString = (await _db.AgConnect.FirstAsync(cToken)).ConnectString;
				// Runs before the update loop and only stages entities in the change tracker; it
				// saves nothing itself.
				addMissingDashboards();
				async Task<IOperationResult<string, WhatWriterError>> modifyPossiblyExistingDashboardsAsync()
				{
					foreach (var dashboardModel in dashboards)
					{
						var dashboard = dashboardModel.Dashboard;
						// A name not found among the stored dashboards logs an error and ends the
						// whole loop with NotFound; dashboards saved in earlier iterations stay
						// saved within the transaction.
						if (!existingDashboards.TryGetValue(dashboard.Name, out var existing))
						{
							string message = "Existing dashboard not found. Impossible! I must be in a parallel universe.";
							var logger = _loggerFactory.CreateLogger<DashboardService>();
							logger.LogError(message);
							return OperationResult.Failed(WhatWriterError.NotFound, message);
						}

						// The lock check runs before the data-config check, and the first failing
						// check decides the returned error.
						var lockAssertionResult =
							await AssertDashboardModificationPossibilityAsync(existing, cToken);
						if (!lockAssertionResult.IsSuccess)
							return OperationResult.Failed(lockAssertionResult.Error!.Value,
								lockAssertionResult.ErrorMessage);
						var otherAssertionResult = _dataConfigAssertionService
							.AssertManualDashboardHasNoUnmappedCognosData(dashboard, category, datasetCollection,
								agConnectString);
						if (!otherAssertionResult.IsSuccess)
							return OperationResult.Failed(WhatWriterError.DataConfigError,
								otherAssertionResult.ErrorMessage!);
						// These helpers run in this order against the tracked entity, before its
						// scalar fields are overwritten below.
						migrateDashboardLinks(existing, dashboard);
						updateDatasetSqlIfNeeded(category, dashboard, existing);
						maintainAssociatedGroups(category, existing);
						maintainDropdowns(category, dashboardModel, existing, dropdownCollection);
						maintainBanners(category, dashboardModel, existing);
						var scheduler = dashboardModel.RefreshScheduler;
						// Schedule cases: both old and new present means the old one is deleted
						// and a new one created. Only new means create. Only old means delete and
						// clear. Neither means nothing changes.
						if (existing.RefreshSchedule != null && scheduler != null)
						{
							_cronosScheduleService.DeleteCronosSchedule(existing.RefreshSchedule);
							existing.RefreshSchedule = createRefreshScheduler(scheduler!);
						}
						else if (scheduler != null!)
						{
							existing.RefreshSchedule = createRefreshScheduler(scheduler!);
						}
						else if (existing.RefreshSchedule != null)
						{
							_cronosScheduleService.DeleteCronosSchedule(existing.RefreshSchedule);
							existing.RefreshSchedule = null;
						}
						existing.CategoryId = category.Id;
						existing.HasTheme = dashboard.HasTheme;
						existing.PrependLogo = dashboard.PrependLogo;
						existing.ShowLeftPanel = dashboard.ShowLeftPanel;
						existing.CssStyleCode = dashboard.CssStyleCode;
						existing.TooltipCssStyleCode = dashboard.TooltipCssStyleCode;
						// Saves after each dashboard, so a later failure does not undo the writes
						// made in this loop.
						await _db.SaveChangesAsync(cToken);
					}
					return OperationResult.Success();
				}

				// Stages each incoming dashboard that is not yet stored and passes the data-config
				// assertion. Failing ones are skipped silently rather than failing the operation.
				void addMissingDashboards()
				{
					var newDashboardCollection = new List<Dashboard>();
					foreach (var dashboardModel in dashboards)
					{
						var dashboard = dashboardModel.Dashboard;
						if (existingDashboards.ContainsKey(dashboard.Name))
							continue;
						var otherAssertionResult = _dataConfigAssertionService.AssertManualDashboardHasNoUnmappedCognosData(dashboard, category, datasetCollection, agConnectString);
						if (!otherAssertionResult.IsSuccess)
							continue;
						// The dictionary indexer throws when the package's default name is not a
						// key, compared ignoring case.
						var dataSet = dashboard.HasDataset.Then(x => datasetCollection[x.CognosPackage.DefaultName]);
						var forecastDataSet = dashboard.HasForecast.Then(x => datasetCollection[x.CognosPackage.DefaultName]);
						category.DataSetCollection.MergeWith(new[] { dataSet }.WhereSome(), r => r.Id);
						category.DataSetCollection.MergeWith(new[] { forecastDataSet }.WhereSome(), r => r.Id);
						var dashboardRelatedElements = category.DashboardCategoryRelatedElementCollection
							.Where(r => dashboard.DashboardRelatedCognosContentCollection.Any(c => c.Name == r.CognosName));
						category.DashboardCategoryGroup.DashboardCategoryGroupCollection.MergeWith(dashboardRelatedElements);
						var dropdowns = dashboardModel.DropdownPackages;
						if (dropdowns.Any())
						{
							foreach (var dropdownPackage in dropdowns)
							{
								// First throws when a dropdown key has no related Cognos content
								// of the same name.
								var cognosContent = dashboard.DashboardRelatedCognosContentCollection
									.First(x => x.Name == dropdownPackage.Key);
								// The content id is kept for a Dimension, or for a Package whose
								// name equals a display name of one of the category's datasets.
								// For example, a Package "Sales" with a dataset displayed as
								// "Sales" keeps its id; any other kind gives null.
								long? dataSourceId = cognosContent.CognosContentKind == CognosContentKinds.Dimension ||
													(cognosContent.CognosContentKind == CognosContentKinds.Package &&
													category.DataSetCollection.Select(x => x.DisplayName)
														.Contains(cognosContent.Name))
									? cognosContent.Id
									: null;
								category.DashboardCategoryGroup.DashboardCategoryGroupDropdownCollection
									.MergeWith(new[]
									{
										new DashboardCategoryGroupDropdown
										{
											Name = dropdownPackage.Value.Name,
											Base64DataSourceSql = dropdownPackage.Value.Base64DataSourceSqlText,
											DataSourceCognosContentId = dataSourceId,
										},
									});
							}
						}
						var banners = dashboardModel.BannerPackages;
						if (banners.Any())
						{
							foreach (var banner in banners)
							{
								category.DashboardCategoryGroup.DashboardCategoryGroupBannerCollection.MergeWith(
									new[]
									{
										new DashboardCategoryGroupBanner
										{
											Name = banner.Name,
											Base64Title = banner.Base64Title,
											Base64DataSourceSql = banner.Base64DataSourceSqlText,
											Base64ForeignColor = banner.Base64ForeignColor,
											Base64BackgroundColor = banner.Base64BackgroundColor,
										},
									});
							}
						}
						newDashboardCollection.Add(dashboard);
					}
					// The category and a new application named after it are added only when at
					// least one dashboard was staged.
					if (newDashboardCollection!.Any())
					{
						_db.Add(category);
						_db.Add(new Application
						{
							Name = category.Name,
							LabelName = category.Name,
							CategoryId = category.Id,
							DashboardCollection = newDashboardCollection,
						});
					}
				}

				return await modifyPossiblyExistingDashboardsAsync();
			}, $"Updating '{category.Name}' Category for Manual Dashboards");

		/// <summary>
		/// Reads all folder paths for the language as one comma-joined scalar via string_agg and
		/// returns the last path segment of each. For example, "a/b/c,d/e" gives ["c", "e"].
		/// </summary>
		public async Task<List<string>> GetUnsubscribablesAsync(int languageNumber)
		{
			var sh = await _adoHelper.ExecuteScalarAsync(new DataSource
			{
				Base64ConnectionString =
					"<base64-connection-string>",
			}, "select (string_agg(tcf.path,',')) as paths  from manage.text_cubes_folders tcf where language_number =@languageNumber",
				new[] { new Parameter("@languageNumber", languageNumber) });

			// A null value yields the literal two-quote string, so the list then holds one entry
			// "''".
			var paths = sh.Base64Value == null ? "''" : sh.Base64Value.First().Value;
			var folders = paths.Split(',').Select(p => p.Split('/').Last()).ToList();

			return folders;
		}

		/// <summary>
		/// Resolves unsubscribable folders, Cognos metadata and the connection string before
		/// opening the transaction. The cached access results are cleared only when the transaction
		/// succeeds.
		/// </summary>
		public async Task<IOperationResult<string, WhatWriterError>> UpdateCategoryForCognosDashboardsAsync(
			IEnumerable<VersionCognosDashboard> dashboards,
			DashboardCategory category,
			TraceIdentifier traceId)
		{
			// The language number comes from the category's first loaded locale; First throws when
			// none are loaded.
			var unsubscribables =
				await GetUnsubscribablesAsync(category.CognosFolderLocales.Select(c => c.LanguageNumber).First());

			var cognosDashboards = await _metaDataService.GetCognosDashboardsAsync(traceId);
			var agConnectString = (await _db.AgConnect.FirstAsync()).ConnectString;
			// A dashboard is kept when the category path ends with its last path segment
			// (culture-sensitive), its role is in the group's roles, is Nobody or the group has no
			// roles, and its name is not "bolg".
			var neededDashboards = dashboards
				.Where(dash => category.PathInCognos!.EndsWith(dash.Path.Split("/").Last(), StringComparison.CurrentCulture) && (category.DashboardCategoryGroup.AdRoleCollection.Any(adrole => adrole.Name == dash.AdRole) || dash.AdRole == ZaldeTec.Core.Constants.CognosAdRoles.Nobody || category.DashboardCategoryGroup.AdRoleCollection.Count == 0) && dash.Name != "bolg")
				.Select(dash => new
				{
					PathInCognos = dash.Path,
					TrueName = dash.TrueName,
					DateInterval = dash.DateInterval,
					Dimensions = dash.Dimensions,
					NumericDateFilter = dash.NumericDateFilter,
					WhoCanUnsubscribe = unsubscribables.Contains(dash.Path.Split("/").Last()) ? "All Users" : "Contact an administrator",
					AdRole = dash.AdRole == ZaldeTec.Core.Constants.CognosAdRoles.Nobody ? category.Name : dash.AdRole,
					ParameterValues = dash.ParameterValues,
					DefaultParameterValues = string.Join(',', dash.ParameterValues?.Select(item => $"{item.Key}:{item.DefaultValue}") ?? []),
					Dataset = cognosDashboards.FirstOrDefault(dashDesc => dashDesc.TrueName == dash.TrueName)!.DataSetName,
					Uri = cognosDashboards.FirstOrDefault(dashDesc => dashDesc.TrueName == dash.TrueName)!.Uri.Split(new[] { '/', '.' })[0] + "/" +
					cognosDashboards.FirstOrDefault(dashDesc => dashDesc.TrueName == dash.TrueName)!.Uri.Split(new[] { '/', '.' })[1],
					dropdowns = dash.Dropdowns,
				})
				.ToList();

			var transactionResult = await PerformSimpleTransactionModifyingOperationAsync(async cToken =>
			{
				// Matches by last path segment only, within the application of the category
				// group's Cognos application group.
				var existingDashboards =
					await _db.Dashboard.Where(d =>
						d.ApplicationId == category.DashboardCategoryGroup.CognosApplicationGroup!.ApplicationId)
						.Where(dashboard => neededDashboards
							.Select(dash => dash.PathInCognos.Split("/").Last())
							.Contains(dashboard.PathInCognos!.Split("/").Last()))
						.ToListAsync(cToken);

				// Each category that already holds matched dashboards is checked; any locked
				// dashboard ends the operation with AccessError.
				var existingCategories = existingDashboards.Select(d => d.CategoryId).Distinct();
				var categoriesWithLockedDashboards = new List<DashboardCategory>();
				foreach (var existingCategory in existingCategories)
				{
					var existingInCategory = existingDashboards.Where(d => d.CategoryId == existingCategory).ToList();
					var lockStatusResult = await PerformSimpleTransactionReadingOperationAsync(async cToken =>
					{
						foreach (var existing in existingInCategory)
						{
							if (existing.IsLocked())
							{
								return OperationResult.Fail(
									"Категорія/Папка(и) має заблокованні(ий) Дашбоарди(в) і тому редагування не можливе!");
							}
						}

						return OperationResult.Ok;
					}, "Checking for locked dashboards", cToken);
					if (!lockStatusResult.IsSuccess)
						return OperationResult.Failed(WhatWriterError.AccessError, lockStatusResult.ErrorMessage!);
				}

				// The "default" category must exist, or FirstAsync throws. Every matched dashboard
				// is first parked there with theme, logo and left panel off; the ones matched
				// again below are reassigned to this category.
				var defaultCategory = await _db.DashboardCategory.FirstAsync(d => d.Name == "default", cToken);
				foreach (var existing in existingDashboards)
				{
					existing.CategoryId = defaultCategory.Id;
					existing.HasTheme = false;
					existing.PrependLogo = false;
					existing.ShowLeftPanel = false;
					await _db.SaveChangesAsync(cToken);
				}


				var pathList = neededDashboards.Select(d => d.PathInCognos);
				// Counts self-made dashboards whose path is among the needed paths; the count
				// chooses which self-made set is loaded next.
				var existingCountSelfmade = await _db.Dashboard
					.Where(d => d.ApplicationId == (int)WellknownApplications.SelfMadeDashboards &&
															pathList.Contains(d.PathInCognos)).CountAsync(cToken);
				var pathCollection = new CategoryDashCollectionNamePath(category.Id, neededDashboards.Select(d => d.PathInCognos), PathNamingSource.PathInCognos, traceId);

				// Used when pathCollection is empty. It loads untracked self-made dashboards at
				// the needed paths when any exist, otherwise those in "default" or the second
				// named category.
				var task = _db.Dashboard.AsNoTracking()
					.Include(d => d.DashboardParamItemCollection).ThenInclude(c => c.DashboardParamItems)
					.Where(d =>
						d.ApplicationId == (int)WellknownApplications.SelfMadeDashboards
						&&
						(
							(existingCountSelfmade != 0 && pathList.Contains(d.PathInCognos))
							||
							(existingCountSelfmade == 0 && (d.Category.Name == "default" || d.Category.Name == "Безкатегорійні"))
						))
					.OrderBy(d => d.SortOrder)
					.ToListAsync(cToken);

				// The alternative branch matches on path and scope and tracks its results, so
				// edits to these entities below are saved.
				var selfmadeDashboards = await
					(pathCollection.Count == 0 ? task : _db.Dashboard
						.Include(d => d.DashboardParamItemCollection).ThenInclude(c => c.DashboardParamItems)
						.Where(d =>
							d.ApplicationId == (int)WellknownApplications.SelfMadeDashboards && pathCollection.Contains(d.Path, d.Scope)
							||
							(d.ApplicationId == (int)WellknownApplications.SelfMadeDashboards &&
							 (existingCountSelfmade == 0 && (d.Category.Name == "default" || d.Category.Name == "Безкатегорійні"))))
						.OrderBy(d => d.SortOrder)
						.ToListAsync(cToken));

				var availableCategoryGroups = category.DashboardCategoryGroup.DashboardCategoryGroupCollection;

				// Keyed by display name; two datasets with the same display name make ToDictionary
				// throw.
				var datasetCollection = (await _db.DataSet.Where(d =>
						d.Category.CognosFolder == category.CognosFolder)
					.ToListAsync(cToken))
					.ToDictionary(d => d.DisplayName);
				var groups = new Dictionary<string, DashboardCategoryGroup?>();
				foreach (var toUpdate in neededDashboards)
				{
					// Stored dashboards are searched before self-made ones, and the first with an
					// equal path wins.
					var same = existingDashboards.Concat(selfmadeDashboards)
						.FirstOrDefault(d => d.PathInCognos == toUpdate.PathInCognos);
					if (same != null && same.IsLocked())
					{
						var lockStatusResult = await PerformSimpleTransactionReadingOperationAsync(async cToken =>
						{
							if (same.IsLocked())
							{
								return OperationResult.Fail($"Дашбоард '{same.Name}' заблокован і тому редагування не можливе!");
							}
							return OperationResult.Ok;
						}, "Checking for locked dashboards", cToken);
						if (!lockStatusResult.IsSuccess)
							return OperationResult.Failed(WhatWriterError.AccessError, lockStatusResult.ErrorMessage!);
						continue;
					}
					// The name is DateInterval when set, else NumericDateFilter with the month-day
					// pattern removed, else TrueName.
					var name = toUpdate.DateInterval
							?? toUpdate.NumericDateFilter
								?.Then(x => CognosDashboardNameParser.MonthDayPattern.Replace(x, ""))
							?? toUpdate.TrueName;
					var dataSetCollection = await _db.DataSet
						.Where(d => d.Category.CognosFolder == category.CognosFolder).ToListAsync(cToken);
					// First throws when the dataset name from the metadata is not in the
					// category's folder.
					var dataset = dataSetCollection.First(d => d.DisplayName == toUpdate.Dataset);
					// Prefers the group named by the dashboard's stored group name; otherwise
					// picks the group matching the dataset's location.
					var group =
					           same?.Base64DataSqlGroupName?.Then(findGroup)
							   ??
								 DashboardCategoryGroup.GetGroupMatchingDataSetLocation(
									 availableCategoryGroups,
									   dataset.Location);
					groups.TryAdd(toUpdate.PathInCognos, group);
					if (same != null)
					{
						// A default Id means the entity has not been saved yet.
						bool isNew = same.Id == default;
						same.TrueName = toUpdate.TrueName;
						// Takes the new dataset id when the stored group name resolves to no group
						// or no group was chosen; otherwise keeps the current DatasetId.
						same.DatasetId = same.Base64DataSqlGroupName?.Then(findGroup) == null || group == null? dataset.Id : same.DatasetId;
						same.CognosAdRoleId = toUpdate.AdRole.Then(findRole)?.Id;
						same.DateInterval = toUpdate.DateInterval.Then(x => CognosDateInterval.Parse(x));
						same.NumericDateFilter = toUpdate.NumericDateFilter;
						same.CategoryId = category.Id;
						same.PathInCognos = toUpdate.PathInCognos;
						same.GroupTitle = group?.Name;
						same.Name = name;
						same.CognosUri = toUpdate.Uri;
						same.HasTheme = true;
						same.PrependLogo = true;
						same.ShowLeftPanel = true;
						same.CanUnsubscribe = toUpdate.WhoCanUnsubscribe;
						List<DashboardParamItemCollection> paramCollection = new();

						if (toUpdate.ParameterValues != null)
						{
							foreach (var parameterValue in toUpdate.ParameterValues.GroupBy(g => g.Label)
										 .Select((s, i) => new { Grouping = s, Index = i }))
							{
								paramCollection.Add(new DashboardParamItemCollection()
								{
									Title = parameterValue.Grouping.Key.Substring(0, parameterValue.Grouping.Key.Length - 1),
									SortOrder = parameterValue.Index,
									DashboardParamItems = parameterValue.Grouping.Select(l => new DashboardParamItem()
									{
										CognosDefault = l.DefaultValue,
										CognosName = l.Name,
										CognosMember = l.Name,
										CognosValue = l.Value,
										Name = l.Name,
										DashboardParamItemCollectionId = same.DashboardParamItemCollection.First().Id,
										SortOrder = parameterValue.Index,
										CognosHierarchy = l.Label,
									}).DistinctBy(l => l.CognosName).Distinct().ToList()
								});
							}

							if (isNew)
								_db.DashboardParamItemCollection.AddRange(same.DashboardParamItemCollection);
						}

						continue;
					}
					var typedQuery = datasetCollection.TryGetValue(toUpdate.Dataset, out var toSet) ? toSet : null;
					// The new dashboard uses the chosen group's first dataset when there is one,
					// else the dataset found above.
					_db.Dashboard.Add(new Dashboard
					{
						Name = name,
						TrueName = toUpdate.TrueName,
						DatasetId = group == null? dataset.Id : group.DataSetCollection.FirstOrDefault()?.Id ?? dataset.Id,
						CognosAdRoleId = toUpdate.AdRole.Then(findRole)?.Id,
						DateInterval = toUpdate.DateInterval.Then(x => CognosDateInterval.Parse(x)),
						NumericDateFilter = toUpdate.NumericDateFilter,
						CategoryId = category.Id,
						PathInCognos = toUpdate.PathInCognos,
						GroupTitle = group?.Name,
						CognosUri = toUpdate.Uri,
						DashboardParamItemCollection = new List<DashboardParamItemCollection>
						{
							new()
							{
								// The default parameter comes first, then the parameter values in
								// order; for example, values P and Q get SortOrder 0 and 1 after
								// it.
								Title = category.Name,
								SortOrder = 0,
								DashboardParamItems = new[] { CognosDefaultParameter.Instance }
								.Concat(toUpdate.ParameterValues?
										.Select((k, i) => new DashboardParamItem
										{
											CognosDefault = k.DefaultValue,
											CognosMember = k.Name,
											CognosValue = k.Value,
											Name = k.Name,
											SortOrder = i,
											CognosName = k.Name,
										}) ?? Enumerable.Empty<DashboardParamItem>()).ToList(),
							},
						},
						CssStyleCode = "",
						UseTwoFiscalYear = false,
						HasTheme = true,
						PrependLogo = true,
						ShowLeftPanel = true,
						CanUnsubscribe = toUpdate.WhoCanUnsubscribe,
					});
				}

				// Takes every Dashboard entity the context tracks, including ones added above, and
				// groups them by DatasetId with 0 standing for null.
				List<Dashboard> allDashboards = new List<Dashboard>(_db.ChangeTracker.Entries<Dashboard>().Select(x => x.Entity));
				var dataSetDashboards = allDashboards.ToLookup(x => x.DatasetId ?? 0);

				foreach (var item in _db.DashboardCategoryGroup
							.Where(g => g.CategoryId == category.Id)
							.Include(g => g.DataSetCollection)
							.ThenInclude(d => d.Category))
				{
					// Each group of this category whose first dataset has tracked dashboards gets
					// a cache-view build job; First throws for a group with no datasets.
					if (dataSetDashboards.Contains(item.DataSetCollection.First().Id)
						&& dataSetDashboards[item.DataSetCollection.First().Id].Any())
					{
						await _hangfireJobScheduleService.ScheduleJobAsync(new HangfireJobOptions<BuildDashboardCacheViewsSpec>(
							new BuildDashboardCacheViewsSpec
							{
								DashboardCategoryGroupIds = [item.Id],
							}));
					}
				}

				return OperationResult.Ok;
			}, $"Updating '{category.Name}' Category for Cognos Dashboards");

			// Clearing the cached negative access results makes later access checks in this
			// request run again against the new data.
			if (transactionResult.IsSuccess)
				_requestCache.RemoveAllWrongAccessResults();

			return transactionResult;


			// Searches all subgroups of the category by name; findRole uses SingleOrDefault, which
			// throws when two roles share a name.
			DashboardCategoryGroup? findGroup(string name) => category.AllSubGroups().FirstOrDefault(g => g.Name == name);

			AdRole? findRole(string name) =>
				category.DashboardCategoryGroup.AdRoleCollection.SingleOrDefault(r => r.Name == name);
		}
	}
}
