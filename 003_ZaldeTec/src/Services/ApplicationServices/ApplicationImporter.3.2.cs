/*
 * Copies the contents of exported applications into empty applications that already exist in the
 * database, and maps every exported id to the id the database gives the new row. For each
 * application view it imports the formula references first, then creates the dashboards, the items
 * (containers before the others), their view settings and custom values and, when data sources
 * were exported too, the fields, sorts, reference lines, formats and navigation actions;
 * bookmarks, bookmark actions, images and data-set transformations follow. The old-to-new maps
 * live in the shared ImportDataCollections, so each step can only point at rows that an earlier
 * step has already saved and mapped. Any exception inside one application is logged and turned
 * into an ErrorResponse, and the loop goes on with the next application; rows already written by
 * earlier SaveChangesAsync calls are not removed here.
 */
using ZaldeTec.Core;
using ZaldeTec.Core.Interfaces;
using ZaldeTec.Core.Responses;
using ZaldeTec.Formulas.Helpers.NameReplacers.Interfaces;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services.ApplicationServices.ApplicationImporting;
using ZaldeTec.Services.Interfaces.ApplicationServices;
using ZaldeTec.ViewModels.Application;
using FluentValidation;
using FluentValidation.Results;
using Microsoft.AspNetCore.Localization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.IO.Compression;
using System.Security.Claims;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.DataConfigsAdditional;
using ZaldeTec.Database.Entities.DataConfigsAdditional.FieldDataSettings;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormattingRules;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.Services.ApplicationServices
{
    public sealed partial class ApplicationImporter
    {
        /// <summary>
        /// Every application view is matched by Name to one of the empty applications in
        /// srcEmptyApps. The data maps are read and extended as the import goes on: OldAppIdToNew,
        /// OldDataSetNameToNew, OldFieldIdToNew and OldDataSourceIdToNew are only read, while the
        /// expression, dashboard, item, field, image, button and bookmark maps gain entries that
        /// later steps and later applications can use.
        /// </summary>
        private async Task UpdateRelatedFieldsAsync(List<Application> srcEmptyApps, List<ApplicationExportView> applicationViews, List<DataSourceExportView> dataSourceViews, string ownerId, bool needDataSourceExport, string fileName, ApplicationImporting.ImportDataCollections data, CancellationToken cToken)
        {
            foreach (var applicationView in applicationViews)
            {
                try
                {
                    // First throws if no empty application has this name. The catch below turns
                    // that into an error for this application only. If two applications share a
                    // name, the first one is used.
                    var newApp = srcEmptyApps.First(x => x.Name == applicationView.Name);
                    // Both factories start as null for each application. Through the ref
                    // parameters, ReplaceDataSetNameInFormula can keep what it builds in them for
                    // all formulas of this application: expression references, custom values and
                    // measures.
                    INameReplacerInFormulaAbstractFactory nameReplacerByRegexFactory = null;
                    INameReplacerInFormulaAbstractFactory nameReplacerByTreeFactory = null;

                    foreach (var expressionReference in applicationView.ExpressionApplicationReferences)
                    {
                        var expressionReferenceExpression = expressionReference.Expression;
                        // A reference without an expression is skipped, and no reference row is
                        // created for it.
                        if (expressionReferenceExpression != null)
                        {
                            foreach (var pair3 in data.OldDataSetNameToNew)
                            {
                                // Each old-to-new data set name pair is applied in turn to the
                                // text returned by the previous pass. The factories are passed by
                                // ref, so whatever ReplaceDataSetNameInFormula stores in them
                                // carries over to the later formulas of this application.
                                expressionReferenceExpression.FormulaText = ReplaceDataSetNameInFormula(pair3.Key, pair3.Value, expressionReferenceExpression, ref nameReplacerByRegexFactory, ref nameReplacerByTreeFactory);
                            }

                            // When the duplicate check returns an id, that existing expression is
                            // reused and no second copy is inserted. Otherwise the formula,
                            // already rewritten with the new data set names, is added as a new
                            // row.
                            var existExpressionId = await CheckDuplicateExpressionAsync(expressionReference, newApp.Id, cToken);
                            int expressionId;
                            if (existExpressionId.HasValue)
                                expressionId = existExpressionId.Value;
                            else
                            {
                                var exp = expressionReferenceExpression.Import(_mapper);
                                _db.Expressions.Add(exp);
                                // The save is done at once because the database assigns exp.Id
                                // here, and the reference and the id map below need that value.
                                await _db.SaveChangesAsync(cToken);
                                expressionId = exp.Id;
                            }

                            // TryAdd keeps the first mapping of an exported expression id.
                            // Variable controls, measures and expression-field references look
                            // their expression up in this map later on.
                            data.OldExpressionIdToNew.TryAdd(expressionReferenceExpression.Id, expressionId);

                            // The reference row is rebuilt from the export and then pointed at the
                            // new application and at the resolved expression id.
                            var expressionReferenceNew = expressionReference.Import(_mapper);
                            expressionReferenceNew.ApplicationId = newApp.Id;
                            expressionReferenceNew.ExpressionId = expressionId;
                            _db.ExpressionApplicationReferences.Add(expressionReferenceNew);
                            await _db.SaveChangesAsync(cToken);
                        }
                    }

                    // The created dashboards are collected here so that the second pass can find
                    // each entity again by its new id.
                    var newDashboards = new List<Dashboard>();
                    foreach (var dashboardView in applicationView.DashboardViews)
                    {
                        var newDashboard = dashboardView.Import(_mapper);
                        // The exported application id is mapped to the new one and then turned
                        // into the internal id by the repository. The indexer throws if the
                        // application id was never mapped.
                        newDashboard.ApplicationId = await _appRepo.GetAppInternalIdAsync(data.OldAppIdToNew[applicationView.Id], cToken);
                        newDashboard.OwnerId = ownerId;
                        _db.Add(newDashboard);
                        await _db.SaveChangesAsync(cToken);
                        // Dictionary.Add throws on a dashboard id that is already mapped. The
                        // exception fails the whole application through the catch below.
                        data.OldDashboardIdToNew.Add(dashboardView.Id, newDashboard.Id);

                        newDashboards.Add(newDashboard);
                    }

                    // This second pass runs only after every dashboard of the application has been
                    // saved and mapped, so navigation actions below can point at any of them,
                    // including dashboards that come later in the list.
                    foreach (var dashboardView in applicationView.DashboardViews)
                    {
                        var newDashboardIdFromDictionary = data.OldDashboardIdToNew[dashboardView.Id];
                        // Single looks up the entity created in the first pass by the new id
                        // stored in the map.
                        var newDashboard = newDashboards.Single(x => x.Id == newDashboardIdFromDictionary);
                        // Containers are imported first so that their new ids are in
                        // OldDashboardItemIdToNew before any child item asks for its parent. A
                        // null GraphType is compared as the enum's default value.
                        var containerItemViews = dashboardView.ItemViews.Where(x => x.GraphType.GetValueOrDefault() == GraphType.container).ToList();
                        foreach (var containerItemView in containerItemViews)
                        {
                            var containerItem = containerItemView.Import(_mapper, newApp);
                            containerItem.DashboardId = newDashboard.Id;
                            _db.Add(containerItem);
                            await _db.SaveChangesAsync(cToken);
                            data.OldDashboardItemIdToNew.Add(containerItemView.Id, containerItem.Id);
                        }

                        // All items that are not containers are imported after the containers.
                        // Each one is saved at once, so its new id is mapped before the next item
                        // is handled.
                        foreach (var containerItemView in dashboardView.ItemViews.Except(containerItemViews))
                        {
                            var containerItem = containerItemView.Import(_mapper, newApp);
                            containerItem.DashboardId = newDashboard.Id;
                            // The parent is rewired only when its exported id is already mapped to
                            // a non-null new id. For example, ParentId 7 mapped to 42 gives
                            // ParentItemId 42. If no mapping is found, ParentItemId keeps the
                            // value that Import gave it.
                            if (containerItemView.ParentId.HasValue && data.OldDashboardItemIdToNew.TryGetValue(containerItemView.ParentId.Value, out var parentItemId) && parentItemId.HasValue)
                                containerItem.ParentItemId = parentItemId.Value;

                            _db.Add(containerItem);
                            await _db.SaveChangesAsync(cToken);
                            data.OldDashboardItemIdToNew.Add(containerItemView.Id, containerItem.Id);
                        }

                        // This third pass covers every item, containers included, because by now
                        // each item of the dashboard has a mapped new id.
                        foreach (var containerItemView in dashboardView.ItemViews)
                        {
                            if (containerItemView.ViewSettings != null)
                            {
                                var newViewSettings = containerItemView.ViewSettings.Import(_mapper);
                                // The base settings row belongs to the new item, whose id is taken
                                // from the map filled in by the two passes above.
                                newViewSettings.DashboardItemId = data.OldDashboardItemIdToNew[containerItemView.Id].Value;
                                _db.DashboardItemBaseViewSettings.Add(newViewSettings);
                                // The base settings are saved before any specific settings, since
                                // each of those needs newViewSettings.Id as its foreign key.
                                await _db.SaveChangesAsync(cToken);

                                if (containerItemView.ViewSettings.ContainerViewSetting != null)
                                {
                                    var newSettings = containerItemView.ViewSettings.ContainerViewSetting.Import(_mapper);
                                    newSettings.DashboardItemBaseViewSettingsId = newViewSettings.Id;
                                    _db.DashboardItemContainerViewSettings.Add(newSettings);
                                    await _db.SaveChangesAsync(cToken);
                                }

                                if (containerItemView.ViewSettings.ImageViewSettings != null)
                                {
                                    var newImageViewSettings = containerItemView.ViewSettings.ImageViewSettings.Import(_mapper);
                                    newImageViewSettings.DashboardItemBaseViewSettingsId = newViewSettings.Id;
                                    _db.DashboardItemImageViewSettings.Add(newImageViewSettings);
                                    await _db.SaveChangesAsync(cToken);
                                    // Navigation and bookmark actions look up this image-settings
                                    // map later to point at the new image settings.
                                    data.OldImageViewIdToNew.Add(containerItemView.ViewSettings.ImageViewSettings.Id, newImageViewSettings.Id);

                                    // The upload path is kept in data.ImagesPaths so that
                                    // SaveImagesAsync can copy the files once the application's
                                    // rows are written.
                                    if (!string.IsNullOrEmpty(containerItemView.ViewSettings.ImageViewSettings.Uploads))
                                        data.ImagesPaths.Add(containerItemView.ViewSettings.ImageViewSettings.Uploads);
                                }

                                if (containerItemView.ViewSettings.ButtonViewSettings != null)
                                {
                                    var newButtonViewSettings = containerItemView.ViewSettings.ButtonViewSettings.Import(_mapper);
                                    newButtonViewSettings.DashboardItemBaseViewSettingsId = newViewSettings.Id;
                                    _db.DashboardItemButtonViewSettings.Add(newButtonViewSettings);
                                    await _db.SaveChangesAsync(cToken);
                                    // Navigation and bookmark actions use this button-settings map
                                    // the same way as the image map.
                                    data.OldButtonViewIdToNew.Add(containerItemView.ViewSettings.ButtonViewSettings.Id, newButtonViewSettings.Id);
                                }

                                if (containerItemView.ViewSettings.PivotViewSettings != null)
                                {
                                    var newSettings = containerItemView.ViewSettings.PivotViewSettings.Import(_mapper);
                                    newSettings.DashboardItemBaseViewSettingsId = newViewSettings.Id;
                                    _db.DashboardItemPivotViewSettings.Add(newSettings);
                                    await _db.SaveChangesAsync(cToken);
                                }

                                if (containerItemView.ViewSettings.GeoAnalViewSettings != null)
                                {
                                    var newSettings = containerItemView.ViewSettings.GeoAnalViewSettings.Import(_mapper);
                                    newSettings.DashboardItemBaseViewSettingsId = newViewSettings.Id;
                                    _db.DashboardItemGeoAnalViewSettings.Add(newSettings);
                                    await _db.SaveChangesAsync(cToken);
                                }

                                if (containerItemView.ViewSettings.VariableControlViewSettings != null)
                                {
                                    var newSettings = containerItemView.ViewSettings.VariableControlViewSettings.Import(_mapper);
                                    newSettings.DashboardItemBaseViewSettingsId = newViewSettings.Id;
                                    // The variable control's expression is looked up in
                                    // OldExpressionIdToNew, which the expression-reference loop
                                    // above has filled. The indexer throws for an expression that
                                    // was never mapped.
                                    newSettings.ExpressionId = data.OldExpressionIdToNew[newSettings.ExpressionId!.Value];
                                    _db.DashboardItemVariableControlViewSettings.Add(newSettings);
                                    await _db.SaveChangesAsync(cToken);
                                }
                            }

                            // Each custom value config comes with its own formula. The formulas
                            // are rewritten, inserted in one batch and then linked to their
                            // configs.
                            if (containerItemView.CustomValuesConfigExportViews != null && containerItemView.CustomValuesConfigExportViews.Any())
                            {
                                // The three lists are filled in step, so index i in each one
                                // refers to the same config: its new expression, its new config
                                // row and its exported expression id.
                                var expressions = new List<Expression>();
                                var customValuesConfigs = new List<CustomValuesConfig>();
                                var oldExpressionIds = new List<int>();

                                foreach (var config in containerItemView.CustomValuesConfigExportViews)
                                {
                                    var expressionView = config.Expression;

                                    foreach (var pair3 in data.OldDataSetNameToNew)
                                    {
                                        // Data set names are replaced here just as for the
                                        // application's formula references, and the same factories
                                        // are used.
                                        expressionView.FormulaText = ReplaceDataSetNameInFormula(pair3.Key, pair3.Value, expressionView, ref nameReplacerByRegexFactory, ref nameReplacerByTreeFactory);
                                    }

                                    var expression = expressionView.Import(_mapper);
                                    expressions.Add(expression);
                                    oldExpressionIds.Add(config.ExpressionId);

                                    var customValuesConfigNew = config.Import(_mapper);
                                    customValuesConfigNew.DashboardItemId = data.OldDashboardItemIdToNew[containerItemView.Id].Value;
                                    customValuesConfigs.Add(customValuesConfigNew);
                                }

                                // A single save gives ids to all expressions of the batch. The
                                // loop below depends on the lists keeping the same index order.
                                _db.Expressions.AddRange(expressions);
                                await _db.SaveChangesAsync(cToken);

                                for (int i = 0; i < customValuesConfigs.Count; i++)
                                {
                                    var newExpressionId = expressions[i].Id;
                                    customValuesConfigs[i].ExpressionId = newExpressionId;
                                    // TryAdd leaves an existing mapping in place, so an exported
                                    // expression id that is already mapped keeps its first new id.
                                    data.OldExpressionIdToNew.TryAdd(oldExpressionIds[i], newExpressionId);
                                }

                                _db.CustomValuesConfigs.AddRange(customValuesConfigs);
                                await _db.SaveChangesAsync(cToken);
                            }
                        }

                        // Fields, measures, dimensions, sorts, reference lines, conditional
                        // displays and formats, total-mode settings and navigation actions are
                        // imported only when the data sources were exported as well.
                        if (needDataSourceExport)
                        {
                            // These expression ids belong to the application's formula references,
                            // which the first loop has already mapped. Measures that use one of
                            // them reuse that mapping and do not insert another copy.
                            var publicFormulaIds = applicationView.ExpressionApplicationReferences.Select(x => x.Expression.Id).ToHashSet();

                            foreach (var containerItemView in dashboardView.ItemViews)
                            {
                                var newSorts = new List<DashboardItemSort>();

                                // The fields are grouped by Type, and the order counter restarts
                                // for each group. A field's Order is therefore its position among
                                // the non-system fields of the same type.
                                foreach (var groupedFields in containerItemView.Fields.GroupBy(g => g.Type))
                                {
                                    var order = 0;
                                    foreach (var field in groupedFields)
                                    {
                                        DashboardItemMeasure newMeasure = null;
                                        DashboardItemDimension newDimension = null;
                                        if (field.DashboardItemMeasureId.HasValue)
                                        {
                                            // A measure whose formula is not one of the
                                            // application's own formulas gets its expression
                                            // inserted here, after the data set names in its
                                            // formula text are replaced, and that expression is
                                            // then mapped.
                                            if (!publicFormulaIds.Contains(field.DashboardItemMeasure.ExpressionId))
                                            {
                                                var expressionView = field.DashboardItemMeasure.Expression;

                                                foreach (var pair3 in data.OldDataSetNameToNew)
                                                {
                                                    // expressionView and
                                                    // field.DashboardItemMeasure.Expression are the same
                                                    // object, so each replacement pass works on the text
                                                    // the previous pass wrote.
                                                    field.DashboardItemMeasure.Expression.FormulaText = ReplaceDataSetNameInFormula(pair3.Key, pair3.Value, expressionView, ref nameReplacerByRegexFactory, ref nameReplacerByTreeFactory);
                                                }

                                                var expression = field.DashboardItemMeasure.Expression.Import(_mapper);
                                                _db.Expressions.Add(expression);
                                                await _db.SaveChangesAsync(cToken);
                                                data.OldExpressionIdToNew.Add(field.DashboardItemMeasure.ExpressionId, expression.Id);
                                            }

                                            newMeasure = field.DashboardItemMeasure.Import(_mapper);
                                            // Whether it is public or was inserted just above, the
                                            // measure's expression is now found through
                                            // OldExpressionIdToNew.
                                            newMeasure.ExpressionId = data.OldExpressionIdToNew[field.DashboardItemMeasure.ExpressionId];
                                            _db.DashboardItemMeasures.Add(newMeasure);
                                            await _db.SaveChangesAsync(cToken);
                                        }

                                        if (field.DashboardItemDimension != null)
                                        {
                                            newDimension = field.DashboardItemDimension.Import(_mapper);
                                            // The dimension's data-set field is remapped with
                                            // OldFieldIdToNew. An id that is missing or not mapped
                                            // becomes null instead of keeping an id from the
                                            // exporting server.
                                            if (field.DashboardItemDimension.DataSetFieldId is int oldDataSetFieldId && data.OldFieldIdToNew.TryGetValue(oldDataSetFieldId, out var newFieldId))
                                                newDimension.DataSetFieldId = newFieldId;
                                            else
                                                newDimension.DataSetFieldId = null;
                                            _db.DashboardItemDimensions.Add(newDimension);
                                            await _db.SaveChangesAsync(cToken);
                                        }

                                        var newField = field.Import(_mapper);
                                        newField.DashboardItemId = data.OldDashboardItemIdToNew[containerItemView.Id].Value;
                                        newField.DashboardItemMeasureId = newMeasure?.Id;
                                        newField.DashboardItemDimensionId = newDimension?.Id;
                                        // System fields get a null Order and do not move the
                                        // counter. For example, the non-system fields A,
                                        // S(system), A of one type get the orders 0, null, 1.
                                        newField.Order = newField.IsSystem ? null : order++;
                                        _db.DashboardItemFields.Add(newField);
                                        await _db.SaveChangesAsync(cToken);

                                        // The exported sorts are saved right away and attached to
                                        // the new field id.
                                        if (field.Sort != null)
                                        {
                                            foreach (var sort in field.Sort.Select(s => s.Import(_mapper)))
                                            {
                                                sort.DashboardItemFieldId = newField.Id;
                                                _db.DashboardItemSorts.Add(sort);
                                            }
                                            await _db.SaveChangesAsync(cToken);
                                        }

                                        // This item-field map is what target sorts, reference
                                        // lines, conditional displays and formatting rules use
                                        // below to find their fields. Add throws if a field id is
                                        // already mapped.
                                        data.OldItemFieldIdToNew.Add(field.Id, newField.Id);

                                        if (field.ExtraHint != null)
                                        {
                                            var newHint = field.ExtraHint.Import(_mapper);
                                            newHint.DashboardItemFieldId = newField.Id;
                                            _db.DashboardItemExtraHints.Add(newHint);
                                            await _db.SaveChangesAsync(cToken);
                                        }

                                        if (field.TopN != null)
                                        {
                                            var topN = field.TopN.Import(_mapper);
                                            topN.DashboardItemFieldId = newField.Id;
                                            _db.DashboardItemTopN.Add(topN);
                                            await _db.SaveChangesAsync(cToken);
                                        }

                                        // A second set of sort copies is built from the same
                                        // export. These are not added to the context yet; they go
                                        // into newSorts so that their target fields can be
                                        // remapped once every field of the item has an id.
                                        if (field.Sort != null)
                                        {
                                            foreach (var sortView in field.Sort.Select(s => s.Import(_mapper)))
                                            {
                                                sortView.DashboardItemFieldId = newField.Id;
                                                newSorts.Add(sortView);
                                            }
                                        }

                                        if (field.PivotDataSettings != null)
                                        {
                                            foreach (var newSettings in field.PivotDataSettings.Select(p => p.Import(_mapper)))
                                            {
                                                newSettings.DashboardItemFieldId = newField.Id;
                                                // The nested Sort of each pivot setting is pointed
                                                // at the new field as well, so every pivot setting
                                                // needs a non-null Sort.
                                                newSettings.Sort.DashboardItemFieldId = newField.Id;
                                                _db.DashboardItemPivotDataSettings.Add(newSettings);
                                            }
                                            await _db.SaveChangesAsync(cToken);
                                        }

                                        if (field.KpiDataSettings != null)
                                        {
                                            // The KPI card sort is saved first, because the KPI
                                            // settings row refers to it by CardSortId.
                                            var newSort = field.KpiDataSettings.CardSort.Import(_mapper);
                                            newSort.DashboardItemFieldId = newField.Id;
                                            _db.DashboardItemSorts.Add(newSort);
                                            await _db.SaveChangesAsync(cToken);

                                            var newSettings = new DashboardItemFieldKpiDataSettings
                                            {
                                                DashboardItemFieldId = newField.Id,
                                                CardSortId = newSort.Id
                                            };
                                            _db.DashboardItemKpiDataSettings.Add(newSettings);
                                            await _db.SaveChangesAsync(cToken);
                                        }

                                        newMeasure = null;
                                        newDimension = null;
                                    }
                                }

                                // Only target-related sorts that have a TargetFieldId are handled
                                // here. Their target is remapped through OldItemFieldIdToNew,
                                // which now holds every field of this item. Sorts in newSorts that
                                // fail this filter are not saved through this list.
                                foreach (var sort in newSorts.Where(x => x != null && x.IsTargetRelated && x.TargetFieldId.HasValue))
                                {
                                    sort.TargetFieldId = data.OldItemFieldIdToNew[sort.TargetFieldId.Value];

                                    // Id 0 marks a sort that the context has not saved yet, so it
                                    // is added. A sort that already has an id is updated.
                                    if (sort.Id == 0)
                                        _db.DashboardItemSorts.Add(sort);
                                    else
                                        _db.Update(sort);
                                }

                                // One save writes all the added or updated target sorts of the
                                // item.
                                await _db.SaveChangesAsync(cToken);

                                foreach (var line in containerItemView.ReferenceLineExportViews)
                                {
                                    var newLine = line.Import(_mapper);
                                    // Import leaves the exported item id in DashboardItemId, and
                                    // that id is mapped here to the new item.
                                    newLine.DashboardItemId = data.OldDashboardItemIdToNew[newLine.DashboardItemId].Value;
                                    if (newLine.Line.ValueFieldId.HasValue)
                                        newLine.Line.ValueFieldId = data.OldItemFieldIdToNew[newLine.Line.ValueFieldId.Value];

                                    // The rules of all of the line's conditional formats are
                                    // flattened into one list, and each rule's source field is
                                    // then remapped to the imported field.
                                    var lineConditionalFormats = newLine.Line.ConditionalFormats.SelectMany(format => format.Rules).ToList();
                                    lineConditionalFormats?.ForEach(format => HandleFormattingRuleForLine(format));

                                    if (newLine.Mark.ConditionalTitleFieldId.HasValue)
                                        newLine.Mark.ConditionalTitleFieldId = data.OldDashboardItemIdToNew[newLine.Mark.ConditionalTitleFieldId.Value];

                                    var markConditionalFormats = newLine.Mark.ConditionalFormats.SelectMany(format => format.Rules).ToList();
                                    markConditionalFormats?.ForEach(format => HandleFormattingRuleForMark(format));

                                    // A conditional display on the line is optional. Its source
                                    // field is remapped only when it is set.
                                    if (newLine.ConditionalDisplay?.SourceFieldId != null)
                                    {
                                        newLine.ConditionalDisplay.SourceFieldId = data.OldItemFieldIdToNew[newLine.ConditionalDisplay.SourceFieldId];
                                    }

                                    _db.ReferenceLines.Add(newLine);
                                }

                                // All reference lines of the item are written by this one save.
                                await _db.SaveChangesAsync(cToken);

                                // Select is lazy, so the mapping inside this lambda runs only
                                // while the foreach below enumerates it, one time for each
                                // display.
                                var conditionalDisplaysToSave = containerItemView.ConditionalDisplays.Select(display =>
                                {
                                    var conditionalDisplay = display.Import(_mapper);
                                    conditionalDisplay.DashboardItemId = data.OldDashboardItemIdToNew[containerItemView.Id].Value;
                                    // The display's source field must be in OldItemFieldIdToNew,
                                    // or the indexer throws.
                                    conditionalDisplay.SourceFieldId = data.OldItemFieldIdToNew[conditionalDisplay.SourceFieldId];
                                    return conditionalDisplay;
                                });

                                foreach (var item in conditionalDisplaysToSave)
                                    _db.DashboardItemConditionalDisplays.Add(item);

                                // This is also lazy. The target field and every rule are remapped
                                // while the foreach below adds each format.
                                var conditionalFormatsToSave = containerItemView.ConditionalFormats.Select(format =>
                                {
                                    var conditionalFormat = format.Import(_mapper);
                                    conditionalFormat.DashboardItemId = data.OldDashboardItemIdToNew[containerItemView.Id].Value;
                                    if (conditionalFormat.TargetFieldId != null)
                                        conditionalFormat.TargetFieldId = data.OldItemFieldIdToNew[conditionalFormat.TargetFieldId.Value];

                                    var conditionalFormatRules = conditionalFormat.Rules.ToList();
                                    conditionalFormatRules.ForEach(format => HandleFormattingRuleForItem(format));

                                    return conditionalFormat;
                                });

                                foreach (var item in conditionalFormatsToSave)
                                    _db.DashboardItemConditionalFormats.Add(item);

                                // The conditional displays and formats of the item are written
                                // together in this save.
                                await _db.SaveChangesAsync(cToken);

                                // Total-mode settings are linked to the new item through the
                                // mapped DashboardItemId of the view.
                                foreach (var setting in containerItemView.TotalModeDataSettingsExportViews.Select(view =>
                                {
                                    var result = view.Import(_mapper);
                                    result.DashboardItemDataSettings.DashboardItemId = data.OldDashboardItemIdToNew[view.DashboardItemId].Value;

                                    // DashboardItemFieldId is replaced only when a mapping is
                                    // found; otherwise it keeps the value that Import gave it.
                                    if (view.DashboardItemFieldId != null && data.OldFieldIdToNew.TryGetValue(view.DashboardItemFieldId.Value, out var value)) result.DashboardItemFieldId = value;

                                    return result;
                                }))
                                    _db.TotalModeDataSettings.Add(setting);

                                await _db.SaveChangesAsync(cToken);

                                var actions = containerItemView.NavigationActions;
                                // Items with a null or empty list of navigation actions skip this
                                // block.
                                if (actions != null && actions.Count > 0)
                                {
                                    var ls = actions.Select(view =>
                                    {
                                        var newAction = view.Import(_mapper);
                                        newAction.DashboardItemId = data.OldDashboardItemIdToNew[containerItemView.Id].Value;
                                        return newAction;
                                    }).ToList();
                                    foreach (var action in ls)
                                    {
                                        // An action with no target dashboard is an external link
                                        // (ExternalNavigate). A Navigate target that is not in
                                        // OldDashboardIdToNew is set to null. Every dashboard of
                                        // this application was added to that map in the first
                                        // pass.
                                        var dashboardActionType = action.DashboardId == null ? DashboardItemActionType.ExternalNavigate : DashboardItemActionType.Navigate;
                                        if (dashboardActionType == DashboardItemActionType.Navigate)
                                        {
                                            if (action.DashboardId != null && data.OldDashboardIdToNew.TryGetValue(action.DashboardId.Value, out var value))
                                                action.DashboardId = value;
                                            else action.DashboardId = null;
                                        }

                                        // The button and image settings ids are remapped through
                                        // the maps filled in by the view-settings pass. An id that
                                        // cannot be resolved becomes null.
                                        if (action.DashboardItemButtonViewSettingsId != null && data.OldButtonViewIdToNew.TryGetValue(action.DashboardItemButtonViewSettingsId.Value, out var value2))
                                            action.DashboardItemButtonViewSettingsId = value2;
                                        else action.DashboardItemButtonViewSettingsId = null;

                                        if (action.DashboardItemImageViewSettingsId != null && data.OldImageViewIdToNew.TryGetValue(action.DashboardItemImageViewSettingsId.Value, out var o))
                                            action.DashboardItemImageViewSettingsId = o;
                                        else action.DashboardItemImageViewSettingsId = null;

                                        action.DashboardItemActionType = dashboardActionType;
                                    }

                                    // Only actions that end up with a dashboard id and with either
                                    // a button or an image settings id are saved. All others are
                                    // dropped.
                                    _db.DashboardItemNavigationActions.AddRange(
                                        ls.Where(a => a != null && a.DashboardId != null && (a.DashboardItemImageViewSettingsId != null || a.DashboardItemButtonViewSettingsId != null)));
                                    await _db.SaveChangesAsync(cToken);
                                }
                            }
                        }

                        // CreateNewBookmarks returns the new bookmark entities keyed by their
                        // exported ids. They are attached to the dashboard and saved together so
                        // that each one gets a database id.
                        if (dashboardView.FilterBookmarks != null && dashboardView.FilterBookmarks.Any())
                        {
                            var dashboardBookmarkOldToNew = CreateNewBookmarks(dashboardView.FilterBookmarks, ownerId, newApp.Id, newDashboard.Id);

                            var bookmarks = dashboardBookmarkOldToNew.Select(s => s.Value).ToList();
                            newDashboard.FilterBookmarks = bookmarks;
                            _db.FilterBookmarks.AddRange(bookmarks);
                            await _db.SaveChangesAsync(cToken);

                            // Merge runs after the save so that the ids it records are the ones
                            // the database assigned, not the zero an unsaved entity holds.
                            Merge(dashboardBookmarkOldToNew);
                        }
                    }

                    // This save writes whatever is still pending from the dashboards of this
                    // application.
                    await _db.SaveChangesAsync(cToken);

                    // Expression-to-field references are rebuilt only when data sources were
                    // exported too, since the data-set field ids come from OldFieldIdToNew.
                    if (needDataSourceExport)
                    {
                        var referenceViews = applicationView.ExpressionFieldReferences.Select(r => r.Import(_mapper)).ToList();
                        foreach (var reference in referenceViews)
                        {
                            // A reference is added only when both its expression and its field are
                            // mapped and the database has no row with that pair yet. Each row is
                            // saved straight away, so a repeated pair later in the list is found
                            // by this query.
                            if (data.OldExpressionIdToNew.TryGetValue(reference.ExpressionId, out var newExpressionId)
                                && data.OldFieldIdToNew.TryGetValue(reference.DataSetFieldId, out var newDataSetFieldId)
                                && await _db.ExpressionFieldReferences.FirstOrDefaultAsync(x => x.ExpressionId == newExpressionId && x.DataSetFieldId == newDataSetFieldId, cToken) == null)
                            {
                                reference.ExpressionId = newExpressionId;
                                reference.DataSetFieldId = newDataSetFieldId;
                                _db.ExpressionFieldReferences.Add(reference);
                                await _db.SaveChangesAsync(cToken);
                            }
                        }
                    }

                    // Bookmarks with no dashboard belong to the application itself and are created
                    // with a null dashboard id.
                    var filterBookmarksView = applicationView.FilterBookmarks.Where(v => v.DashboardId == null);
                    Dictionary<int, FilterBookmark> appBookmarksOldToNew = CreateNewBookmarks(filterBookmarksView, ownerId, newApp.Id, null);
                    await _db.SaveChangesAsync(cToken);

                    var appBookmarks = appBookmarksOldToNew.Select(s => s.Value).ToList();
                    // The application bookmarks are attached to the new application and also added
                    // to the context when there are any.
                    newApp.FilterBookmarks.AddRange(appBookmarks);
                    if (appBookmarks.Any())
                        _db.FilterBookmarks.AddRange(appBookmarks);

                    // The application's data source is rewired only when its exported id was
                    // mapped; otherwise DatasourceId keeps its current value.
                    if (applicationView.DatasourceId != null && data.OldDataSourceIdToNew.TryGetValue(applicationView.DatasourceId.Value, out var newDataSourceId))
                        newApp.DatasourceId = newDataSourceId;

                    // Saving the updated application also gives the new application bookmarks
                    // their ids.
                    _db.Applications.Update(newApp);
                    await _db.SaveChangesAsync(cToken);

                    // Merge adds the application bookmarks to OldBookmarkIdToNew after the save,
                    // next to the dashboard bookmarks that were merged earlier.
                    Merge(appBookmarksOldToNew);

                    // Bookmark actions are collected from every item of every dashboard of the
                    // application. They are imported only when data sources were exported.
                    var bookmarkActions = applicationView.DashboardViews.SelectMany(s => s.ItemViews).SelectMany(s => s.BookmarkActions).ToList();
                    if (bookmarkActions != null && bookmarkActions.Count > 0 && needDataSourceExport)
                    {
                        var newBookmarkActions = bookmarkActions.Select(b => b.Import(_mapper)).ToList();
                        foreach (var b in newBookmarkActions)
                        {
                            // The bookmark id is resolved with OldBookmarkIdToNew, which by now
                            // holds both the dashboard and the application bookmarks. An
                            // unresolved id becomes null.
                            if (b.FilterBookmarkId != null && data.OldBookmarkIdToNew.TryGetValue(b.FilterBookmarkId.Value, out var value1))
                                b.FilterBookmarkId = value1;
                            else b.FilterBookmarkId = null;

                            if (b.DashboardItemButtonViewSettingsId != null && data.OldButtonViewIdToNew.TryGetValue(b.DashboardItemButtonViewSettingsId.Value, out var value2))
                                b.DashboardItemButtonViewSettingsId = value2;
                            else b.DashboardItemButtonViewSettingsId = null;

                            if (b.DashboardItemImageViewSettingsId != null && data.OldImageViewIdToNew.TryGetValue(b.DashboardItemImageViewSettingsId.Value, out var value3))
                                b.DashboardItemImageViewSettingsId = value3;
                            else b.DashboardItemImageViewSettingsId = null;

                            b.DashboardItemActionType = DashboardItemActionType.Bookmark;
                        }

                        // Only actions that still point at a bookmark are saved. The rest are
                        // dropped.
                        _db.DashboardItemBookmarkActions.AddRange(newBookmarkActions.Where(b => b != null && b.FilterBookmarkId != null));
                        await _db.SaveChangesAsync(cToken);
                    }

                    // data.ImagesPaths is shared by every application in the loop, and this method
                    // never clears it.
                    await SaveImagesAsync(fileName, data);

                    // For each imported application, the transformations of every exported data
                    // source are updated when data sources were part of the export.
                    if (needDataSourceExport)
                    {
                        foreach (var dataSourceView in dataSourceViews)
                        {
                            await UpdateDataSetTransformationsAsync(dataSourceView, data);
                        }
                    }

                    nameReplacerByRegexFactory = null;
                    nameReplacerByTreeFactory = null;
                }
                catch (Exception e)
                {
                    // The full exception goes to the log, and only its message is put in the
                    // response. The loop then moves on to the next application.
                    _logger.ErrorAppImport(e.ToString());
                    data.ErrorResponses.Add(new ErrorResponse($"Error while import Application {applicationView.Name}:{e.Message}"));
                }
            }

            // Records each saved bookmark under its exported id, so that bookmark actions can be
            // pointed at the new bookmark. The first mapping of an exported id is kept.
            void Merge(Dictionary<int, FilterBookmark> bookmarksOldToNew)
            {
                foreach (var (oldBookmarkId, bookmark) in bookmarksOldToNew)
                    data.OldBookmarkIdToNew.TryAdd(oldBookmarkId, bookmark.Id);
            }

            // A formatting rule names item fields of the exporting server; they are replaced by the
            // imported fields. The indexer throws for a field that was not imported.
            void HandleFormattingRuleForLine(LineSettingsConditionalFormattingRule rule) =>
                rule.SourceFieldId = data.OldItemFieldIdToNew[rule.SourceFieldId];

            // The mark's formatting rule has its source field remapped in the same way as a line
            // rule.
            void HandleFormattingRuleForMark(MarkSettingsConditionalFormattingRule rule) =>
                rule.SourceFieldId = data.OldItemFieldIdToNew[rule.SourceFieldId];

            // A dashboard item rule always names a source field, which is remapped. It can also
            // name optional min and max fields, which are remapped only when they are set. For
            // example, with OldItemFieldIdToNew[10] = 55, a SourceFieldId of 10 becomes 55.
            void HandleFormattingRuleForItem(DashboardItemConditionalFormattingRule rule)
            {
                rule.SourceFieldId = data.OldItemFieldIdToNew[rule.SourceFieldId];
                if (rule.MinFieldId.HasValue)
                    rule.MinFieldId = data.OldItemFieldIdToNew[rule.MinFieldId.Value];
                if (rule.MaxFieldId.HasValue)
                    rule.MaxFieldId = data.OldItemFieldIdToNew[rule.MaxFieldId.Value];
            }
        }
    }
}
