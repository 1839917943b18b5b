/*
 * Copies a set of dashboards into another application. Duplicate first inserts one new Dashboard
 * for each source dashboard, saving after each one so the database assigns its Id, and keeps a map
 * from each source Id to the new tracked entity. It then reads, without change tracking, the
 * dimensions, measures, fields, expressions and the per-item settings, filters and formats
 * attached to the source dashboards. Most of these reads filter by the source dashboard Ids.
 * Expressions are cloned and inserted one at a time. Dashboard items are cloned and attached to
 * the new dashboards through their navigation collection, with one save per dashboard.
 */
using System.Data;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using ZaldeTec.Core;
using ZaldeTec.Core.Entities;
using ZaldeTec.Core.SerializationTypes.ApplicationDto;
using ZaldeTec.Core.SerializationTypes.DashboardDto;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Database.Entities.DataConfigsAdditional;
using ZaldeTec.Database.Entities.DataConfigsAdditional.FieldDataSettings;
using ZaldeTec.Database.Entities.DataConfigsAdditional.Filters;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ReferenceLines;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ViewSettings;

namespace ZaldeTec.Services.ApplicationServices.DashboardDuplication;

public sealed partial class DuplicateApplicationDashboardsService : IDuplicateApplicationDashboardsService
{
	/// <summary>
	/// Reads the source dashboards from context.DashboardIds and the target from
	/// context.DestinationApplicationId. An Id that matches no dashboard is skipped. An empty Id
	/// list leaves every query empty, so nothing is inserted.
	/// </summary>
	public async Task Duplicate(DuplicateApplicationDashboardsContext context, CancellationToken cToken)
	{
		// These rows are loaded untracked and keyed by Id, so later saves never write to them. The
		// item loop further down reads DashboardItems from these instances.
		var dashboards = await _dataContext
			.Dashboards
			.AsNoTracking()
			.Where(d => context.DashboardIds.Contains(d.Id))
			.ToDictionaryAsync(d => d.Id, cToken);

		// Maps each source dashboard Id to its inserted copy. The copies stay tracked by the
		// context, and the item-cloning loop relies on that.
		var origIdToNewDashboardMap = new Dictionary<int, Dashboard>();

		foreach (var dashboard in dashboards.Values)
		{
			// Only Name and ApplicationId are set on the copy, and the owner becomes the
			// destination application.
			var newDashboard = new Dashboard
			{
				Name = dashboard.Name,
				ApplicationId = context.DestinationApplicationId
			};

			var addCommand = _dataContext.Add(newDashboard);
			// Saving each dashboard on its own makes the database assign the new Id now. The item
			// loop later copies that Id into each cloned item's DashboardId.
			await _dataContext.SaveChangesAsync(cToken);

			origIdToNewDashboardMap.Add(dashboard.Id, addCommand.Entity);
		}

		var dashboardDimensions = await _dataContext
			.DashboardDimensions
			.AsNoTracking()
			.Where(d => context.DashboardIds.Contains(d.DashboardId))
			.ToDictionaryAsync(d => d.Id, cToken);

		// Item-level dimensions are reached through the owning item's DashboardId.
		var dashboardItemDimensions = await _dataContext
			.DashboardItemDimensions
			.AsNoTracking()
			.Where(d => context.DashboardIds.Contains(d.DashboardItem.DashboardId))
			.ToDictionaryAsync(d => d.Id, cToken);

		var dashboardItemMeasures = await _dataContext
			.DashboardItemMeasures
			.AsNoTracking()
			.Where(d => context.DashboardIds.Contains(d.DashboardItem.DashboardId))
			.ToDictionaryAsync(d => d.Id, cToken);

		// Holds whole field entities rather than Ids. The TopN, drill-state, hint, conditional and
		// total-mode queries below test whether a row's DashboardItemField is in this set.
		var dashboardItemFieldsSet = await _dataContext
			.DashboardItemFields
			.AsNoTracking()
			.Where(field => context.DashboardIds.Contains(field.DashboardItem.DashboardId))
			.ToHashSetAsync(cToken);

		// An expression is included if it belongs to any collected dashboard dimension, item
		// dimension or item measure. Keys are source expression Ids, and the values are replaced
		// by clones below.
		var expressions = await _dataContext
			.Expressions
			.AsNoTracking()
			.Where(e => dashboardDimensions.Keys.Contains(e.DashboardDimensionId.Value)
						|| dashboardItemDimensions.Keys.Contains(e.DashboardItemDimensionId.Value)
						|| dashboardItemMeasures.Keys.Contains(e.DashboardItemMeasureId.Value))
			.ToDictionaryAsync(e => e.Id, e => e, cToken);

		// Because && binds tighter than ||, this reads as three pairs. A config qualifies when one
		// of its parent Ids is set and that Id is in the matching collected dictionary.
		var customValuesConfigs = _dataContext
			.CustomValuesConfigs
			.AsNoTracking()
			.Where(e => e.ParentDashboardDimensionId.HasValue
						&& dashboardDimensions.Keys.Contains(e.ParentDashboardDimensionId.Value)
						|| e.ParentDashboardItemDimensionId.HasValue
						&& dashboardItemDimensions.Keys.Contains(e.ParentDashboardItemDimensionId.Value)
						|| e.ParentDashboardItemMeasureId.HasValue
						&& dashboardItemMeasures.Keys.Contains(e.ParentDashboardItemMeasureId.Value));

		// Each clone is saved on its own. The entry for the source Id is then overwritten with the
		// saved clone, so key 17 might end up holding a clone whose Id is 42.
		foreach (var expressionPair in expressions)
		{
			var clone = CloneExpression(expressionPair.Value);
			var addCommand = _dataContext.Expressions.Add(clone);
			await _dataContext.SaveChangesAsync(cToken);
			expressions[expressionPair.Key] = addCommand.Entity;
		}

		// This filters by the dictionary keys, which are still the source expression Ids, so it
		// returns the source expressions' field references.
		var expressionFieldReferences = await _dataContext
			.ExpressionFieldReferences
			.AsNoTracking()
			.Where(f => expressions.Keys.Contains(f.ExpressionId))
			.ToListAsync(cToken);

		var nestedExpressionReferences = await _dataContext
			.NestedExpressionReferences
			.AsNoTracking()
			.Where(f => expressions.Keys.Contains(f.ExpressionId))
			.ToListAsync(cToken);

		var dashboardItemBaseViewSettingsMap = await _dataContext
			.DashboardItemBaseViewSettings
			.AsNoTracking()
			.Where(d => context.DashboardIds.Contains(d.DashboardItem.DashboardId))
			.ToDictionaryAsync(d => d.Id, cToken);

		// Only Ids are selected. A filter counts when it belongs to a collected dashboard
		// dimension or item dimension, or directly to an item of a source dashboard.
		var dimensionsFilters = await _dataContext
			.DimensionFilters
			.AsNoTracking()
			.Where(d => dashboardDimensions.Keys.Contains(d.ParentDashboardDimensionId)
						|| dashboardItemDimensions.Keys.Contains(d.ParentDashboardItemDimensionId)
						|| context.DashboardIds.Contains(d.ParentDashboardItem.DashboardId))
			.Select(d => d.Id)
			.ToListAsync(cToken);

		// Item, user and application filters and bookmark links are built as queries here rather
		// than loaded into lists.
		var dashboardItemFilters = _dataContext
			.DashboardItemFilters
			.AsNoTracking()
			.Where(d => context.DashboardIds.Contains(d.DashboardItem.DashboardId));

		var userFilters = _dataContext
			.UserFilters
			.AsNoTracking()
			.Where(d => context.DashboardIds.Contains(d.DashboardId.Value));

		var applicationFilters = _dataContext
			.ApplicationFilters
			.AsNoTracking()
			.Where(d => context.DashboardIds.Contains(d.DashboardId.Value));

		var filterBookmarkLinks = _dataContext
			.FilterBookmarkLinks
			.AsNoTracking()
			.Where(d => context.DashboardIds.Contains(d.FilterBookmark.DashboardId));

		// Each kind of view setting has its own set and is reached through the owning item's
		// dashboard. Image and button settings are keyed by Id, and the others are kept as lists.
		var containerViewSettings = await _dataContext
			.DashboardItemContainerViewSettings
			.AsNoTracking()
			.Where(d => context.DashboardIds.Contains(d.DashboardItem.DashboardId))
			.ToListAsync(cToken);

		var pivotViewSettings = await _dataContext
			.DashboardItemPivotViewSettings
			.AsNoTracking()
			.Where(d => context.DashboardIds.Contains(d.DashboardItem.DashboardId))
			.ToListAsync(cToken);

		var geoAnalViewSettings = await _dataContext
			.DashboardItemGeoAnalViewSettings
			.AsNoTracking()
			.Where(d => context.DashboardIds.Contains(d.DashboardItem.DashboardId))
			.ToListAsync(cToken);

		var imageViewSettings = await _dataContext
			.DashboardItemImageViewSettings
			.AsNoTracking()
			.Where(d => context.DashboardIds.Contains(d.DashboardItem.DashboardId))
			.ToDictionaryAsync(d => d.Id, cToken);

		var variableControlViewSettings = await _dataContext
			.DashboardItemVariableControlViewSettings
			.AsNoTracking()
			.Where(d => context.DashboardIds.Contains(d.DashboardItem.DashboardId))
			.ToListAsync(cToken);

		var buttonViewSettings = await _dataContext
			.DashboardItemButtonViewSettings
			.AsNoTracking()
			.Where(d => context.DashboardIds.Contains(d.DashboardItem.DashboardId))
			.ToDictionaryAsync(d => d.Id, cToken);

		// Matches relationships where either the parent or the child is one of the collected
		// filter Ids.
		var dimensionFilterRelationships = _dataContext
			.DimensionFilterRelationships
			.AsNoTracking()
			.Where(d => dimensionsFilters.Contains(d.ChildDimensionFilterId) || dimensionsFilters.Contains(d.ParentDimensionFilterId));

		// Pivot and heat-map data settings are reached two steps away, through field, then item,
		// then dashboard.
		var pivotDataSettings = await _dataContext
			.DashboardItemFieldPivotDataSettings
			.AsNoTracking()
			.Where(d => context.DashboardIds.Contains(d.DashboardItemField.DashboardItem.DashboardId))
			.ToListAsync(cToken);

		var heatMapDataSettings = await _dataContext
			.DashboardItemFieldHeatMapDataSettings
			.AsNoTracking()
			.Where(d => context.DashboardIds.Contains(d.DashboardItemField.DashboardItem.DashboardId))
			.ToListAsync(cToken);

		// TopN, drill-state and extra-hint rows are matched by whether their field is one of the
		// collected field entities.
		var topNs = _dataContext
			.DashboardItemTopNs
			.AsNoTracking()
			.Where(d => dashboardItemFieldsSet.Contains(d.DashboardItemField));

		var drillState = _dataContext
			.DashboardItemDrillStates
			.AsNoTracking()
			.Where(d => dashboardItemFieldsSet.Contains(d.DashboardItemField));

		var extraHints = _dataContext
			.DashboardItemExtraHints
			.AsNoTracking()
			.Where(d => dashboardItemFieldsSet.Contains(d.DashboardItemField));

		// Walks the untracked source dashboards again so each new dashboard receives clones of its
		// source's items.
		foreach (var dashboard in dashboards.Values)
		{
			var dashboardItems = new List<ZaldeTec.Database.Entities.DashboardItem>();
			// The null-forgiving operator only silences the compiler warning. If DashboardItems is
			// null, the foreach throws.
			foreach (var dashboardItem in dashboard.DashboardItems!)
			{
				var clone = CloneDashboardItem(dashboardItem);
				// Points the clone at the new dashboard's database Id, which exists because each
				// dashboard was saved in the first loop.
				clone.DashboardId = origIdToNewDashboardMap[dashboard.Id].Id;
				dashboardItems.Add(clone);
			}
			var newDashboard = origIdToNewDashboardMap[dashboard.Id];
			// Assigning the list to the tracked dashboard lets the save below find the clones
			// through the navigation and insert them linked to that dashboard.
			newDashboard.DashboardItems = dashboardItems;
			await _dataContext.SaveChangesAsync(cToken);
		}

		// Reference lines are matched by their parent source measure Id.
		var referenceLines = await _dataContext
			.ReferenceLines
			.AsNoTracking()
			.Where(d => dashboardItemMeasures.Keys.Contains(d.ParentDashboardItemMeasureId))
			.ToListAsync(cToken);

		// GetValueOrDefault turns a null measure Id into 0 for the key test, but such rows can
		// still match through the field set. Results come back as view models built with the
		// current user's culture code, not as entities.
		var conditionalDisplays = await _dataContext
			.ConditionalDisplays
			.AsNoTracking()
			.Where(d => dashboardItemMeasures.Keys.Contains(d.DashboardItemMeasureId.GetValueOrDefault()) ||
						dashboardItemFieldsSet.Contains(d.DashboardItemField))
			.GenerateConditionalDisplayViewModels(_dataContext, UserInformationDetail.Instance.UserCultureInfoCode);

		// Conditional formats use the same measure-or-field match and are returned as view models.
		var conditionalFormats = await _dataContext
			.ConditionalFormats
			.AsNoTracking()
			.Where(d => dashboardItemMeasures.Keys.Contains(d.DashboardItemMeasureId.GetValueOrDefault()) ||
						dashboardItemFieldsSet.Contains(d.DashboardItemField))
			.GenerateConditionalFormatViewModels(_dataContext, UserInformationDetail.Instance.UserCultureInfoCode);

		// Total-mode settings are matched only by field membership.
		var totalModeDataSettings = await _dataContext
			.TotalModeDataSettings
			.AsNoTracking()
			.Where(d => dashboardItemFieldsSet.Contains(d.DashboardItemField))
			.ToListAsync(cToken);
	}
}
