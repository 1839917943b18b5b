/*
 * Imports exported applications into existing empty applications that share their names,
 * rebuilding expressions, dashboards, dashboard items and their settings, fields, sorts, reference
 * lines, conditional rules, navigation and bookmark actions, and filter bookmarks. Each
 * application is handled in its own try block, and most inserts are saved at once so that the
 * generated Id can be recorded in one of the old-to-new maps in ApplicationImportData. Later steps
 * read those maps to point imported rows at the new ids, so the order of the steps matters:
 * expressions first, then all dashboards, then items (measures and dimensions before the rest),
 * then view settings, fields and the records that refer to fields. Extra data-source pieces
 * (measures, dimensions, fields, sorts, field references, bookmark actions, transformations) are
 * imported only when needDataSourceExport is true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.Core.Responses;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Database.Entities.DataConfigsAdditional;
using ZaldeTec.Database.Entities.DataConfigsAdditional.FieldDataSettings;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.ViewModels.Application.AppExportModels;
using ZaldeTec.Services.Interfaces.ApplicationServices;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Services.ApplicationServices;

public sealed partial class ApplicationImporter : IApplicationImporter
{
    /// <summary>
    /// Processes applicationViews one at a time; a failure in one application is logged and added
    /// to data.ErrorResponses, and the loop moves on to the next one. Each application needs a
    /// target of the same name in srcEmptyApps and an entry for its Id in data.OldAppIdToNew, and
    /// the maps in data fill up across applications as the loop goes on.
    /// </summary>
    public async Task ImportApplicationFromIEnumerableAsync(List<ApplicationExportView> applicationViews, ApplicationImportData data, List<Application> srcEmptyApps,
        string ownerId, bool needDataSourceExport, string filePath, List<DataSourceExportView> dataSourceViews, CancellationToken cToken)
    {
        foreach (var applicationView in applicationViews)
        {
            // Rows saved before an exception in this block are not removed by this method; the
            // catch only records the error.
            try
            {
                // First throws when no target application has this name; the catch turns that into
                // an error response for this application.
                var appDuplicate = srcEmptyApps.First(app => app.Name == applicationView.Name);
                // Both start as null and are passed by ref to every formula rewrite for this
                // application, so the calls to ReplaceDataSetNameInFormula share them.
                List<string>? changedFormulas = null;
                Dictionary<string, string>? changedNames = null;
                // Imports the application's own expressions first, so that their new ids are in
                // OldExpressionIdToNew before any dashboard part looks them up.
                foreach (var expr in applicationView.ExpressionApplicationReferences)
                {
                    var expression = expr.Expression;
                    if (expression == null) continue;
                    // Applies every data set rename to the formula text, one old name to new name
                    // pair at a time, before the expression is checked or imported.
                    foreach (var name in data.OldDataSetNameToNew)
                        expression.FormulaText = ReplaceDataSetNameInFormula(name.Key, name.Value, expression, ref changedFormulas, ref changedNames, false);
                    // A non-null result is the id of an expression that already matches for the
                    // target application; null means a new row must be created.
                    var exprExists = await CheckDuplicateExpressionAsync(expr, appDuplicate.Id, cToken);
                    int exprId;
                    if (exprExists is null)
                    {
                        var newExp = expression.Import(_mapper);
                        _db.Expressions.Add(newExp);
                        // Saved at once because the generated Id is needed for the mapping and for
                        // the application reference below.
                        await _db.SaveChangesAsync(cToken);
                        exprId = newExp.Id;
                    }
                    else
                    {
                        exprId = exprExists.Value;
                    }
                    // TryAdd keeps the first mapping when the same old expression id comes up
                    // again.
                    data.OldExpressionIdToNew.TryAdd(expression.Id, exprId);

                    // When the expression already existed, no new application reference is added
                    // for it.
                    if (exprExists.HasValue) continue;

                    var newApplicationReference = expr.Import(_mapper);
                    newApplicationReference.ApplicationId = appDuplicate.Id;
                    newApplicationReference.ExpressionId = exprId;
                    _db.ExpressionApplicationReferences.Add(newApplicationReference);
                    await _db.SaveChangesAsync(cToken);
                }

                // Holds the Dashboard entities created in the next loop, so the second loop can
                // find each one by its new id.
                var emptyApplications = new List<Dashboard>();
                // Old expression ids linked to this application; custom values configs use this
                // set to decide between reusing a mapped expression and creating their own.
                var relatedExprIdsInExprApplicationReference = applicationView.ExpressionApplicationReferences.Where(x => x != null).Select(x => x!.ExpressionId).ToHashSet();
                // All dashboards are created before any item, so OldDashboardIdToNew already has
                // every dashboard of the application when navigation actions are remapped later.
                foreach (var dashBoard in applicationView.DashboardViews)
                {
                    var dashBoardEntity = dashBoard.Import(_mapper);
                    // The indexer throws when the application's old id has no mapping, which ends
                    // the import of this application through the catch.
                    dashBoardEntity.ApplicationId = await _appRepo.GetAppInternalIdAsync(data.OldAppIdToNew[applicationView.Id], cToken);
                    dashBoardEntity.OwnerId = ownerId;
                    _db.Add(dashBoardEntity);
                    await _db.SaveChangesAsync(cToken);
                    data.OldDashboardIdToNew.TryAdd(dashBoard.Id, dashBoardEntity.Id);
                    emptyApplications.Add(dashBoardEntity);
                }

                foreach (var dashBoardView in applicationView.DashboardViews)
                {
                    var newDashboardIdFromDictionary = data.OldDashboardIdToNew[dashBoardView.Id];
                    // Finds the entity created above through the new id stored for this view's old
                    // id.
                    var dashboardEntity = emptyApplications.Single(dash => dash.Id == newDashboardIdFromDictionary);
                    // Dimension and measure items are created first, so their new ids exist when
                    // the other items map their ParentId below.
                    var measuresAndFields = dashBoardView.ItemViews
                        .Where(x => x.ItemType.HasAnyFlag(DashboardItemType.Dimension, DashboardItemType.Measure)).ToList();
                    foreach (var graph in measuresAndFields)
                    {
                        var dashboardItemEntity = graph.Import(_mapper, appDuplicate);
                        dashboardItemEntity.DashboardId = dashboardEntity.Id;
                        _db.Add(dashboardItemEntity);
                        await _db.SaveChangesAsync(cToken);
                        data.OldDashboardItemIdToNew.TryAdd(graph.Id, dashboardItemEntity.Id);
                    }

                    // Remaining items; when an item's ParentId has no mapping yet, ParentItemId is
                    // not reassigned here.
                    foreach (var graph in dashBoardView.ItemViews.Except(measuresAndFields))
                    {
                        var dashboardItemEntity = graph.Import(_mapper, appDuplicate);
                        dashboardItemEntity.DashboardId = dashboardEntity.Id;
                        if (graph.ParentId.HasValue && data.OldDashboardItemIdToNew.TryGetValue(graph.ParentId.Value, out var newParentId))
                            dashboardItemEntity.ParentItemId = newParentId;
                        _db.Add(dashboardItemEntity);
                        await _db.SaveChangesAsync(cToken);
                        data.OldDashboardItemIdToNew.TryAdd(graph.Id, dashboardItemEntity.Id);
                    }

                    // Third pass over the items: every item of this dashboard now has a new id, so
                    // the settings can be attached through OldDashboardItemIdToNew.
                    foreach (var graph in dashBoardView.ItemViews)
                    {
                        if (graph.ViewSettings != null)
                        {
                            var viewSettingEntity = graph.ViewSettings.Import(_mapper);
                            viewSettingEntity.DashboardItemId = data.OldDashboardItemIdToNew[graph.Id];
                            _db.DashboardItemBaseViewSettings.Add(viewSettingEntity);
                            // Saved first because every specific settings row below needs
                            // viewSettingEntity.Id as its foreign key.
                            await _db.SaveChangesAsync(cToken);

                            var containerSetting = graph.ViewSettings.ContainerViewSetting;
                            if (containerSetting != null)
                            {
                                var containerViewSettings = containerSetting.Import(_mapper);
                                containerViewSettings.DashboardItemBaseViewSettingsId = viewSettingEntity.Id;
                                _db.DashboardItemContainerViewSettings.Add(containerViewSettings);
                                await _db.SaveChangesAsync(cToken);
                            }

                            if (graph.ViewSettings.ImageViewSettings != null)
                            {
                                var imageViewEntity = graph.ViewSettings.ImageViewSettings.Import(_mapper);
                                imageViewEntity.DashboardItemBaseViewSettingsId = viewSettingEntity.Id;
                                _db.DashboardItemImageViewSettings.Add(imageViewEntity);
                                await _db.SaveChangesAsync(cToken);
                                // Kept so that navigation and bookmark actions that refer to this
                                // image view can be moved to the new id.
                                data.OldImageViewIdToNew.TryAdd(graph.ViewSettings.ImageViewSettings.Id, imageViewEntity.Id);
                                // The upload path is gathered so SaveImagesAsync can copy the
                                // images once the application's rows are saved.
                                if (!string.IsNullOrEmpty(graph.ViewSettings.ImageViewSettings.Uploads))
                                    data.ImagesPaths.Add(graph.ViewSettings.ImageViewSettings.Uploads);
                            }

                            if (graph.ViewSettings.ButtonViewSettings != null)
                            {
                                var buttonViewSettingsEntity = graph.ViewSettings.ButtonViewSettings.Import(_mapper);
                                buttonViewSettingsEntity.DashboardItemBaseViewSettingsId = viewSettingEntity.Id;
                                _db.DashboardItemButtonViewSettings.Add(buttonViewSettingsEntity);
                                await _db.SaveChangesAsync(cToken);
                                // Kept for the same remapping of navigation and bookmark actions
                                // that point at a button.
                                data.OldButtonViewIdToNew.TryAdd(graph.ViewSettings.ButtonViewSettings.Id, buttonViewSettingsEntity.Id);
                            }

                            if (graph.ViewSettings.PivotViewSettings != null)
                            {
                                var pivotViewSettingsEntity = graph.ViewSettings.PivotViewSettings.Import(_mapper);
                                pivotViewSettingsEntity.DashboardItemBaseViewSettingsId = viewSettingEntity.Id;
                                _db.DashboardItemPivotViewSettings.Add(pivotViewSettingsEntity);
                                await _db.SaveChangesAsync(cToken);
                            }

                            if (graph.ViewSettings.GeoAnalViewSettings != null)
                            {
                                var geoAnalViewSettingsEntity = graph.ViewSettings.GeoAnalViewSettings.Import(_mapper);
                                geoAnalViewSettingsEntity.DashboardItemBaseViewSettingsId = viewSettingEntity.Id;
                                _db.DashboardItemGeoAnalViewSettings.Add(geoAnalViewSettingsEntity);
                                await _db.SaveChangesAsync(cToken);
                            }

                            // The control's expression is taken from an already mapped id when
                            // there is one; otherwise a new expression is built from the embedded
                            // export view; when neither applies, ExpressionId ends up null.
                            if (graph.ViewSettings.VariableControlViewSettings != null)
                            {
                                var variableControlViewSettingsEntity = graph.ViewSettings.VariableControlViewSettings.Import(_mapper);
                                int? movedExpressionId = null;
                                if (variableControlViewSettingsEntity.ExpressionId.HasValue &&
                                    data.OldExpressionIdToNew.TryGetValue(variableControlViewSettingsEntity.ExpressionId.Value, out var newMovedExprId))
                                {
                                    movedExpressionId = newMovedExprId;
                                }
                                else if (graph.ViewSettings.VariableControlViewSettings.Expression is { } controlViewSettingsExpression)
                                {
                                    foreach (var name in data.OldDataSetNameToNew)
                                        controlViewSettingsExpression.FormulaText = ReplaceDataSetNameInFormula(name.Key, name.Value, controlViewSettingsExpression,
                                            ref changedFormulas, ref changedNames, false);
                                    var expressionEntity = controlViewSettingsExpression.Import(_mapper);
                                    _db.Expressions.Add(expressionEntity);
                                    await _db.SaveChangesAsync(cToken);
                                    movedExpressionId = expressionEntity.Id;
                                }

                                variableControlViewSettingsEntity.DashboardItemBaseViewSettingsId = viewSettingEntity.Id;
                                // The navigation is cleared so that the link rests only on
                                // ExpressionId, which was set to the new id just below.
                                variableControlViewSettingsEntity.Expression = null;
                                variableControlViewSettingsEntity.ExpressionId = movedExpressionId;
                                _db.DashboardItemVariableControlViewSettings.Add(variableControlViewSettingsEntity);
                                await _db.SaveChangesAsync(cToken);
                            }
                        }

                        // Custom values configs are gathered first and saved in two batches: all
                        // new expressions, then all configs.
                        if (graph.CustomValuesConfigExportViews is not null && graph.CustomValuesConfigExportViews.Any())
                        {
                            // allExpressions, referenceConfigs and usedExpressions grow together
                            // in the else branch, so index i in each refers to the same config;
                            // the loop after the save depends on that.
                            var allExpressions = new List<Expression>();
                            var allCustomValuesConfigs = new List<CustomValuesConfig>();
                            var referenceConfigs = new List<CustomValuesConfig>();
                            var usedExpressions = new List<int>();
                            foreach (var conf in graph.CustomValuesConfigExportViews)
                            {
                                var CVCEntity = conf.Import(_mapper);
                                CVCEntity.DashboardItemId = data.OldDashboardItemIdToNew[graph.Id];
                                CVCEntity.Expression = null;
                                // A config whose expression belongs to the application reuses the
                                // mapped id; if no mapping exists it is left out and not saved.
                                if (relatedExprIdsInExprApplicationReference.Contains(conf.ExpressionId))
                                {
                                    if (data.OldExpressionIdToNew.TryGetValue(conf.ExpressionId, out var existingExprId))
                                    {
                                        CVCEntity.ExpressionId = existingExprId;
                                        allCustomValuesConfigs.Add(CVCEntity);
                                    }
                                }
                                else
                                {
                                    // A config with its own expression gets a new copy with the
                                    // data set names rewritten; its ExpressionId is filled in
                                    // after the batch save.
                                    var exportView = conf.Expression;
                                    foreach (var name in data.OldDataSetNameToNew)
                                        exportView.FormulaText = ReplaceDataSetNameInFormula(name.Key, name.Value, exportView, ref changedFormulas, ref changedNames, false);
                                    var expr = exportView.Import(_mapper);
                                    allExpressions.Add(expr);
                                    usedExpressions.Add(conf.ExpressionId);
                                    allCustomValuesConfigs.Add(CVCEntity);
                                    referenceConfigs.Add(CVCEntity);
                                }
                            }

                            _db.Expressions.AddRange(allExpressions);
                            await _db.SaveChangesAsync(cToken);

                            // Pairs configs and new expressions by position. For example, with
                            // configs A (expression 5, already mapped to 40) and B (own expression
                            // 7), only B is in the lists; if the new expression gets Id 91,
                            // B.ExpressionId becomes 91 and 7 maps to 91.
                            for (var i = 0; i < referenceConfigs.Count; i++)
                            {
                                var newExprId = allExpressions[i].Id;
                                referenceConfigs[i].ExpressionId = newExprId;
                                data.OldExpressionIdToNew.TryAdd(usedExpressions[i], newExprId);
                            }

                            _db.CustomValuesConfigs.AddRange(allCustomValuesConfigs);
                            await _db.SaveChangesAsync(cToken);
                        }
                    }

                    if (needDataSourceExport)
                    {
                        // Measures whose expression is in this set reuse the mapping made in the
                        // first expression loop instead of getting a new copy.
                        var oldForeignExpressionIds = applicationView.ExpressionApplicationReferences.Select(x => x.ExpressionId).ToHashSet();
                        foreach (var graph in dashBoardView.ItemViews)
                        {
                            var sorts = new List<DashboardItemSort>();
                            // Fields are grouped as System, Hidden or Default, with IsSystem
                            // taking precedence over Hidden, so that missing orders are numbered
                            // within each group.
                            var fieldsInGroups = graph.Fields.GroupBy(field => field.IsSystem
                                ? GraphDataConfigSchemaType.System
                                : field.Hidden
                                    ? GraphDataConfigSchemaType.Hidden
                                    : GraphDataConfigSchemaType.Default);
                            foreach (var fieldsInGroup in fieldsInGroups)
                            {
                                // Next free order is the largest existing non-system Order plus
                                // one, or 0 when there is none. For example, orders 0, 2 and null
                                // give 3, and the field without an order gets 3.
                                var nextFilledOrder = fieldsInGroup
                                    .Where(field => field is { IsSystem: false, Order: not null })
                                    .Select(x => x.Order ?? -1)
                                    .DefaultIfEmpty(-1)
                                    .Max() + 1;

                                foreach (var fieldFormat in fieldsInGroup)
                                {
                                    DashboardItemMeasure? newDashboardItemMeasure = null;
                                    DashboardItemDimension? newDashboardItemDimension = null;

                                    if (fieldFormat.DashboardItemMeasureId != null)
                                    {
                                        // A new expression is made only when the measure has one,
                                        // it is not one of the application's expressions, and its
                                        // id is non-zero.
                                        if ((fieldFormat.DashboardItemMeasure.Expression != null)
                                            && (!oldForeignExpressionIds.Contains(fieldFormat.DashboardItemMeasure.ExpressionId))
                                            && fieldFormat.DashboardItemMeasure.ExpressionId != 0)
                                        {
                                            var exportView = fieldFormat.DashboardItemMeasure.Expression;
                                            foreach (var name in data.OldDataSetNameToNew)
                                                fieldFormat.DashboardItemMeasure.Expression.FormulaText = ReplaceDataSetNameInFormula(name.Key, name.Value, exportView,
                                                    ref changedFormulas, ref changedNames, false);
                                            var exprEntity = fieldFormat.DashboardItemMeasure.Expression.Import(_mapper);
                                            _db.Expressions.Add(exprEntity);
                                            await _db.SaveChangesAsync(cToken);
                                            data.OldExpressionIdToNew.TryAdd(fieldFormat.DashboardItemMeasure.ExpressionId, exprEntity.Id);
                                        }

                                        newDashboardItemMeasure = fieldFormat.DashboardItemMeasure.Import(_mapper);
                                        // The indexer throws when the measure's expression id has
                                        // no mapping, which ends this application's import through
                                        // the catch.
                                        newDashboardItemMeasure.ExpressionId = fieldFormat.DashboardItemMeasure.Expression != null
                                            ? data.OldExpressionIdToNew[fieldFormat.DashboardItemMeasure.ExpressionId]
                                            : null;
                                        _db.DashboardItemMeasures.Add(newDashboardItemMeasure);
                                        await _db.SaveChangesAsync(cToken);
                                    }

                                    if (fieldFormat.DashboardItemDimension != null)
                                    {
                                        newDashboardItemDimension = fieldFormat.DashboardItemDimension.Import(_mapper);
                                        // The dimension is linked to the new data set field when
                                        // the old one was mapped, and to no field otherwise.
                                        newDashboardItemDimension.DataSetFieldId = data.OldFieldIdToNew.TryGetValue(fieldFormat.DashboardItemDimension.DataSetFieldId, out var idOldField)
                                            ? idOldField
                                            : null;
                                        _db.DashboardItemDimensions.Add(newDashboardItemDimension);
                                        await _db.SaveChangesAsync(cToken);
                                    }

                                    var newField = fieldFormat.Import(_mapper);
                                    newField.DashboardItemId = data.OldDashboardItemIdToNew[graph.Id];
                                    newField.DashboardItemMeasureId = newDashboardItemMeasure?.Id ?? null;
                                    newField.DashboardItemDimensionId = newDashboardItemDimension?.Id ?? null;
                                    // System fields carry no order; other fields keep their own
                                    // Order or take the next free number, which then goes up by
                                    // one.
                                    newField.Order = newField.IsSystem ? null : fieldFormat.Order ?? nextFilledOrder++;
                                    _db.DashboardItemFields.Add(newField);
                                    await _db.SaveChangesAsync(cToken);
                                    // This mapping is used later in this item for sort targets,
                                    // reference lines, conditional displays and formats.
                                    data.OldItemFieldIdToNew.TryAdd(fieldFormat.Id, newField.Id);

                                    var localSorts = new List<DashboardItemSort>();
                                    // Sorts are built with the new field id but not saved here;
                                    // only the KPI and plain branches below pass them on to the
                                    // batch saved after all fields.
                                    if (!fieldFormat.Sort.IsNullOrEmpty()) localSorts.AddRange(fieldFormat.Sort.Select(x => x.Import(_mapper, newField.Id)));
                                    if (fieldFormat.ExtraHint != null)
                                    {
                                        var extraHintEntity = fieldFormat.ExtraHint.Import(_mapper);
                                        extraHintEntity.DashboardItemFieldId = newField.Id;
                                        _db.DashboardItemExtraHints.Add(extraHintEntity);
                                        await _db.SaveChangesAsync(cToken);
                                    }

                                    if (fieldFormat.TopN != null)
                                    {
                                        var topNEntity = fieldFormat.TopN.Import(_mapper);
                                        topNEntity.DashboardItemFieldId = newField.Id;
                                        _db.DashboardItemTopN.Add(topNEntity);
                                        await _db.SaveChangesAsync(cToken);
                                    }

                                    // В источнике данных саму сортировку для HeatMap и PivotTable мы не делали,
                                    // однако она необходима для расширенных данных. Поэтому, если эти данные есть, мы достаем из массива сортировок первую попавшуюся.
                                    if (fieldFormat.HeatMapDataSettings is not null && localSorts.Count != 0)
                                    {
                                        // Only the first sort is used; EF Core adds it through the
                                        // Sort navigation when the heat map settings are added.
                                        var firstSort = localSorts.First();
                                        var heatMapDataEntity = fieldFormat.HeatMapDataSettings.Import(_mapper);
                                        heatMapDataEntity.DashboardItemFieldId = newField.Id;
                                        heatMapDataEntity.Sort = firstSort;
                                        _db.DashboardItemHeatMapDataSettings.Add(heatMapDataEntity);
                                        await _db.SaveChangesAsync(cToken);
                                    }
                                    else if (!fieldFormat.PivotDataSettings.IsNullOrEmpty())
                                    {
                                        // Each pivot setting carries its own Sort, which is
                                        // pointed at the new field too; localSorts are not added
                                        // to the batch in this branch.
                                        foreach (var entry in fieldFormat.PivotDataSettings)
                                        {
                                            var pivotSetting = entry.Import(_mapper);
                                            pivotSetting.DashboardItemFieldId = newField.Id;
                                            pivotSetting.Sort.DashboardItemFieldId = newField.Id;
                                            _db.DashboardItemPivotDataSettings.Add(pivotSetting);
                                        }

                                        await _db.SaveChangesAsync(cToken);
                                    }

                                    else if (fieldFormat.KpiDataSettings is not null)
                                    {
                                        // The card sort is saved first because the KPI settings
                                        // row refers to it by CardSortId.
                                        var cardSortEntity = fieldFormat.KpiDataSettings.CardSort.Import(_mapper);
                                        cardSortEntity.DashboardItemFieldId = newField.Id;
                                        _db.DashboardItemSorts.Add(cardSortEntity);
                                        await _db.SaveChangesAsync(cToken);
                                        var kpiDataEntity = new DashboardItemFieldKpiDataSettings { DashboardItemFieldId = newField.Id, CardSortId = cardSortEntity.Id };
                                        _db.DashboardItemKpiDataSettings.Add(kpiDataEntity);
                                        await _db.SaveChangesAsync(cToken);
                                        if (localSorts.Count != 0) sorts.AddRange(localSorts);
                                    }
                                    else if (localSorts.Count != 0) sorts.AddRange(localSorts);
                                }
                            }

                            // Sorts are saved after all fields of the item, so a target field
                            // created later in the same item can be found; targets with no mapping
                            // keep their old id.
                            if (sorts.Count != 0)
                            {
                                foreach (var sort in sorts.Where(x => x is { IsTargetRelated: true, TargetFieldId: not null }))
                                    if (data.OldItemFieldIdToNew.TryGetValue(sort.TargetFieldId!.Value, out var newFieldId))
                                        sort.TargetFieldId = newFieldId;
                                _db.DashboardItemSorts.AddRange(sorts);
                                await _db.SaveChangesAsync(cToken);
                            }

                            // Reference lines are mapped from the ids on the imported entity
                            // itself and saved together once the loop ends.
                            foreach (var refLine in graph.ReferenceLineExportViews)
                            {
                                var refLineEntity = refLine.Import(_mapper);
                                refLineEntity.DashboardItemId = data.OldDashboardItemIdToNew[refLineEntity.DashboardItemId];
                                if (refLineEntity.Line.ValueFieldId != null) refLineEntity.Line.ValueFieldId = data.OldItemFieldIdToNew[refLineEntity.Line.ValueFieldId.Value];
                                refLineEntity.Line.ConditionalFormats.SelectMany(x => x.Rules).ToList().ForEach(data.UpdateLineSettingsConditionalFormattingRule);
                                // The title field id is looked up in the dashboard item map; when
                                // it is not found, this reference line is skipped and not added.
                                if (refLineEntity.Mark.ConditionalTitleFieldId.HasValue)
                                {
                                    if (data.OldDashboardItemIdToNew.TryGetValue(refLineEntity.Mark.ConditionalTitleFieldId.Value, out var dId))
                                        refLineEntity.Mark.ConditionalTitleFieldId = dId;
                                    else continue;
                                }

                                refLineEntity.Mark.ConditionalFormats.SelectMany(x => x.Rules).ToList().ForEach(data.UpdateMarkSettingsConditionalFormattingRule);
                                if (refLineEntity.ConditionalDisplay?.SourceFieldId != null)
                                    refLineEntity.ConditionalDisplay.SourceFieldId = data.OldItemFieldIdToNew[refLineEntity.ConditionalDisplay.SourceFieldId];
                                _db.ReferenceLines.Add(refLineEntity);
                            }

                            await _db.SaveChangesAsync(cToken);

                            // Conditional displays and formats need the new item id and new field
                            // ids; the field indexers throw when a field was not mapped.
                            foreach (var conditionalDisplay in graph.ConditionalDisplays.Select(data.ConvertToNewDashboardItemConditionView))
                            {
                                conditionalDisplay.DashboardItemId = data.OldDashboardItemIdToNew[graph.Id];
                                conditionalDisplay.SourceFieldId = data.OldItemFieldIdToNew[conditionalDisplay.SourceFieldId];
                                _db.DashboardItemConditionalDisplays.Add(conditionalDisplay);
                            }

                            foreach (var format in graph.ConditionalFormats.Select(data.UpdateDashboardItemConditionalFormatView))
                            {
                                format.DashboardItemId = data.OldDashboardItemIdToNew[graph.Id];
                                if (format.TargetFieldId != null)
                                    format.TargetFieldId = data.OldItemFieldIdToNew[format.TargetFieldId.Value];
                                format.Rules.ToList().ForEach(data.UpdateDashboardItemConditionalFormattingRule);
                                _db.DashboardItemConditionalFormats.Add(format);
                            }

                            await _db.SaveChangesAsync(cToken);

                            // Total mode settings take the new item id; their field id is looked
                            // up in the data set field map and stays as it was when no entry
                            // exists.
                            foreach (var dashboardSetting in graph.TotalModeDataSettingsExportViews.Select(data.UpdateTotalModeDataSettingsExportView))
                            {
                                dashboardSetting.DashboardItemDataSettings.DashboardItemId = data.OldDashboardItemIdToNew[dashboardSetting.DashboardItemDataSettings.DashboardItemId];
                                if (dashboardSetting.DashboardItemFieldId != null)
                                    if (data.OldFieldIdToNew.TryGetValue(dashboardSetting.DashboardItemFieldId.Value, out var newFieldId))
                                    {
                                        dashboardSetting.DashboardItemFieldId = newFieldId;
                                    }

                                _db.TotalModeDataSettings.Add(dashboardSetting);
                            }

                            await _db.SaveChangesAsync(cToken);

                            if (graph.NavigationActions is not null && graph.NavigationActions.Count > 0)
                            {
                                var navigationActionEntities = graph.NavigationActions.Select(data.UpdateNavigationActionsExportView).ToList();
                                foreach (var action in navigationActionEntities)
                                {
                                    // The type is decided from the old DashboardId before it is
                                    // remapped, so an action whose dashboard has no mapping stays
                                    // Dashboard with a null id.
                                    var actionType = action.DashboardId is not null
                                        ? DashboardItemActionType.Dashboard
                                        : DashboardItemActionType.Url;
                                    // Each optional target id is moved to its new value, or set to
                                    // null when the old id is unknown.
                                    action.DashboardId = action.DashboardId is not null
                                        ? data.OldDashboardIdToNew.TryGetValue(action.DashboardId.Value, out var newDashboardId)
                                            ? newDashboardId
                                            : null
                                        : null;
                                    action.DashboardItemButtonViewSettingsId = action.DashboardItemButtonViewSettingsId is not null
                                        ? data.OldButtonViewIdToNew.TryGetValue(action.DashboardItemButtonViewSettingsId.Value, out var newButtonViewSettingsId)
                                            ? newButtonViewSettingsId
                                            : null
                                        : null;
                                    action.DashboardItemImageViewSettingsId = action.DashboardItemImageViewSettingsId is not null
                                        ? data.OldImageViewIdToNew.TryGetValue(action.DashboardItemImageViewSettingsId.Value, out var newImageViewSettingsId)
                                            ? newImageViewSettingsId
                                            : null
                                        : null;
                                    action.DashboardItemActionType = actionType;
                                }

                                _db.DashboardItemNavigationActions.AddRange(navigationActionEntities.Where(x => x is not null)!);
                                await _db.SaveChangesAsync(cToken);
                            }
                        }
                    }

                    // Dashboard-level bookmarks are created with this dashboard's new id, saved,
                    // and then handed to the UpdateFilterBookmarks callback when one is set.
                    if (dashBoardView.FilterBookmarks != null && dashBoardView.FilterBookmarks.Any())
                    {
                        var filterDashboardDict = CreateNewBookmarks(dashBoardView.FilterBookmarks, ownerId, appDuplicate.Id, dashboardEntity.Id);
                        dashboardEntity.FilterBookmarks = filterDashboardDict.Select(x => x.Value).ToList();
                        _db.FilterBookmarks.AddRange(dashboardEntity.FilterBookmarks);
                        await _db.SaveChangesAsync(cToken);
                        data.UpdateFilterBookmarks?.Invoke(filterDashboardDict);
                    }
                }

                // Saves anything still pending from the dashboards before the application-level
                // steps.
                await _db.SaveChangesAsync(cToken);

                if (needDataSourceExport)
                {
                    // An expression field reference is added only when both its expression and its
                    // data set field were mapped, and only once for each pair of new ids already
                    // in the database.
                    var fieldIdRefs = applicationView.ExpressionFieldReferences.Select(x => x.Import(_mapper)).ToList();
                    foreach (var fieldId in fieldIdRefs)
                    {
                        if (!data.OldExpressionIdToNew.TryGetValue(fieldId.ExpressionId, out var newExpressionId)
                            || !data.OldFieldIdToNew.TryGetValue(fieldId.DataSetFieldId, out var newDataSetFieldId)) continue;
                        var existingReference = await _db.ExpressionFieldReferences.FirstOrDefaultAsync(x => x.ExpressionId == newExpressionId && x.DataSetFieldId == newDataSetFieldId, cToken);
                        if (existingReference is not null) continue;
                        fieldId.ExpressionId = newExpressionId;
                        fieldId.DataSetFieldId = newDataSetFieldId;
                        _db.ExpressionFieldReferences.Add(fieldId);
                        await _db.SaveChangesAsync(cToken);
                    }
                }

                // Application-level bookmarks are created with no dashboard id and attached to the
                // target application.
                var filterBookmarkViews = applicationView.FilterBookmarks.Where(x => x != null).Select(x => x!);
                var filterAppDict = CreateNewBookmarks(filterBookmarkViews, ownerId, appDuplicate.Id, null);
                await _db.SaveChangesAsync(cToken);
                var newEntitiesFromAppDict = filterAppDict.Select(x => x.Value).ToList();
                appDuplicate.FilterBookmarks.AddRange(newEntitiesFromAppDict);

                if (newEntitiesFromAppDict.Any()) _db.FilterBookmarks.AddRange(newEntitiesFromAppDict);
                // The data source is moved to its new id when one was mapped; otherwise the
                // application keeps its current DatasourceId.
                if (applicationView.DatasourceId != null && data.OldDataSourceIdToNew.TryGetValue(applicationView.DatasourceId.Value, out var sourceId))
                    appDuplicate.DatasourceId = sourceId;
                _db.Applications.Update(appDuplicate);
                await _db.SaveChangesAsync(cToken);
                data.UpdateFilterBookmarks?.Invoke(filterAppDict);

                // Bookmark actions are gathered from every item of every dashboard of this
                // application.
                var actions = applicationView.DashboardViews.SelectMany(x => x.ItemViews.SelectMany(y => y.BookmarkActions)).ToList();
                // BookmarkActions для фильтрационной панели нужны только в случае, если происходил экспорт dataSetView.
                if (actions is not null && actions.Count > 0 && needDataSourceExport)
                {
                    // Each optional target id is moved to its new value, or set to null when
                    // unknown, and every action is marked as a Bookmark action.
                    var allActions = actions.Select(data.UpdateBookmarkActionsExportView).ToList();
                    foreach (var action in allActions)
                    {
                        action.FilterBookmarkId = action.FilterBookmarkId is not null
                            ? data.OldBookmarkIdToNew.TryGetValue(action.FilterBookmarkId.Value, out var newBookmarkItemId)
                                ? newBookmarkItemId
                                : null
                            : null;
                        action.DashboardItemButtonViewSettingsId = action.DashboardItemButtonViewSettingsId is not null
                            ? data.OldButtonViewIdToNew.TryGetValue(action.DashboardItemButtonViewSettingsId.Value, out var newButtonViewSettingsId)
                                ? newButtonViewSettingsId
                                : null
                            : null;
                        action.DashboardItemImageViewSettingsId = action.DashboardItemImageViewSettingsId is not null
                            ? data.OldImageViewIdToNew.TryGetValue(action.DashboardItemImageViewSettingsId.Value, out var newImageViewSettingsId)
                                ? newImageViewSettingsId
                                : null
                            : null;
                        action.DashboardItemActionType = DashboardItemActionType.Bookmark;
                    }

                    _db.DashboardItemBookmarkActions.AddRange(allActions.Where(p => p is not null)!);
                    await _db.SaveChangesAsync(cToken);
                }

                // Images must be exported after what db.SaveChangeAsync is called,
                // because during the export of images it is possible to rollback for the case
                // if n images are not found, and user chose to skip errors.
                await SaveImagesAsync(filePath, data);

                // Runs once for each application imported here, over all data set views passed in.
                if (needDataSourceExport)
                    foreach (var dataSetView in dataSourceViews) await UpdateDataSetTransformationsAsync(dataSetView, data);
            }
            catch (Exception e)
            {
                // Logs the full exception and records a short message naming the application, then
                // the loop continues with the next application.
                _logger.ErrorAppImport(e.ToString());
                data.ErrorResponses.Add(new ErrorResponse($"Error while import Application {applicationView.Name}:{e.Message}"));
            }
        }
    }
}
