/*
 * These helpers copy an application's formulas, bookmarks, calendar data sets and related rows,
 * then rewrite the ids stored in the copies so they point at the new entities. The cloning methods
 * fill maps from each old id to its new entity. SetNewIdInConfigs and
 * ChangeDashboardItemGraphConfig later read those maps to rewrite ids inside dashboard item
 * configs and JSON. An id with no entry in a map is left unchanged. The projections read each
 * clone's Id when the remap runs, so the clones need their database ids by then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.Interfaces;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Enums;
using ZaldeTec.SerializationTypes.DashboardItem;
using System.Text.Json;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models.DashboardItem;
using AutoMapper;
using ZaldeTec.Helpers;
using System.Text.Json.Nodes;
using ZaldeTec.DataHandlers;
using System.Text.RegularExpressions;

namespace ZaldeTec.Services
{
    public sealed partial class ApplicationService
    {
        /// <summary>
        /// Turns each entity map into an old-id to new-id map and passes it to SetNewId. For
        /// example, formulaIds {5 → clone with Id 42} rewrites a Formula-typed item with
        /// Properties.Id 5 to 42. The type filter in SetNewId keeps the field pass and the formula
        /// pass from touching each other's items, so their order within a block does not matter.
        /// </summary>
        private void SetNewIdInConfigs(
        DashboardItem item,
        Dictionary<int, ApplicationFormula> formulaIds,
        Dictionary<int, DataSetField> newFieldIds)
        {
            if (item.DataConfigsTyped != null)
            {
                // In DataConfigsTyped, formula ids are remapped only in configs of type measures.
                foreach (DataConfig dataConfig in item.DataConfigsTyped
                         .Values.Where(x => x.Type == GraphDataConfigSchemaType.measures))
                {
                    dataConfig.Data = SetNewId(
                        dataConfig.Data,
                        formulaIds.ToDictionary(
                            x => x.Key,
                            x => x.Value.Id
                        ),
                        ConfigValueType.Formula
                    );
                }

                // Field ids are remapped in every config, measures included.
                foreach (DataConfig dataConfig in item.DataConfigsTyped.Values)
                {
                    dataConfig.Data = SetNewId(
                        dataConfig.Data,
                        newFieldIds.ToDictionary(
                               x => x.Key,
                               d => d.Value.Id
                           ),
                        ConfigValueType.Field
                    );
                }
            }

            if (item.FlatDataConfigs != null)
            {
                item.FlatDataConfigs = SetNewId(
                    item.FlatDataConfigs,
                    newFieldIds.ToDictionary(
                        x => x.Key,
                        d => d.Value.Id
                    ),
                    ConfigValueType.Field
                );

                item.FlatDataConfigs = SetNewId(
                    item.FlatDataConfigs,
                    formulaIds.ToDictionary(
                        x => x.Key,
                        x => x.Value.Id
                    ),
                    ConfigValueType.Formula
                );
            }

            if (item.DataConfigsAdditionalTyped != null)
            {
                if (item.DataConfigsAdditionalTyped.DataSort != null)
                {
                    item.DataConfigsAdditionalTyped.DataSort = SetNewId(
                        item.DataConfigsAdditionalTyped.DataSort,
                        formulaIds.ToDictionary(
                            x => x.Key,
                            x => x.Value.Id
                        ),
                        ConfigValueType.Formula
                    );

                    item.DataConfigsAdditionalTyped.DataSort = SetNewId(
                        item.DataConfigsAdditionalTyped.DataSort,
                        newFieldIds.ToDictionary(
                            x => x.Key,
                            d => d.Value.Id
                        ),
                        ConfigValueType.Field
                    );
                }

                if (item.DataConfigsAdditionalTyped.ConditionalFormatData != null)
                {
                    item.DataConfigsAdditionalTyped.ConditionalFormatData = SetNewId(
                        item.DataConfigsAdditionalTyped.ConditionalFormatData,
                        formulaIds.ToDictionary(
                            x => x.Key,
                            x => x.Value.Id
                        ),
                        ConfigValueType.Formula
                    );

                    item.DataConfigsAdditionalTyped.ConditionalFormatData = SetNewId(
                        item.DataConfigsAdditionalTyped.ConditionalFormatData,
                        newFieldIds.ToDictionary(
                            x => x.Key,
                            d => d.Value.Id
                        ),
                        ConfigValueType.Field
                    );
                }

                if (item.DataConfigsAdditionalTyped.ConditionalFormat != null)
                {
                    foreach (ConditionalFormat row in item.DataConfigsAdditionalTyped.ConditionalFormat)
                    {
                        // Conditional formats store a formula reference in their settings rather
                        // than in a DataConfigItem, so they are remapped directly here. Only
                        // formats whose Settings.Type is "formula" are changed.
                        foreach (Format format in row.Formats
                            .Where(x => x.Settings.Type == "formula"))
                        {
                            // The pattern skips a null ValueFormulaId, and the lookup skips a
                            // formula that was not cloned.
                            if (format.Settings.RelationSourceField.ValueFormulaId is int formulaId &&
                                formulaIds.TryGetValue(formulaId, out ApplicationFormula formula))
                            {
                                format.Settings.RelationSourceField.ValueFormulaId = formula.Id;
                            }
                        }
                    }
                }

                if (item.DataConfigsAdditionalTyped.DataTop != null)
                {
                    // DataTop is a single item, so it is wrapped in a one-element list to reuse
                    // the list overload of SetNewId.
                    List<DataConfigItem> dataConfigItems = new List<DataConfigItem>()
                          { item.DataConfigsAdditionalTyped.DataTop };

                    dataConfigItems = SetNewId(
                        dataConfigItems,
                        formulaIds.ToDictionary(
                                  x => x.Key,
                                  x => x.Value.Id
                              ),
                              ConfigValueType.Formula
                            );

                    dataConfigItems = SetNewId(
                            dataConfigItems,
                            newFieldIds.ToDictionary(
                                x => x.Key,
                                d => d.Value.Id
                            ),
                            ConfigValueType.Field
                        );

                    // SetNewId returns the same item objects in the same order, so element 0 is
                    // the original DataTop with its Properties.Id already rewritten.
                    if (dataConfigItems[0] != null)
                        item.DataConfigsAdditionalTyped.DataTop = dataConfigItems[0];
                }

                // The remapped ExtraHints entries are assigned to item.FlatDataConfigs, replacing
                // what the earlier FlatDataConfigs block produced. Both calls read the ExtraHints
                // list, and SetNewId edits those entries in place.
                if (item.DataConfigsAdditionalTyped?.ExtraHints?.FlatDataConfigs != null)
                {
                    item.FlatDataConfigs = SetNewId(
                        item.DataConfigsAdditionalTyped.ExtraHints.FlatDataConfigs,
                        newFieldIds.ToDictionary(
                            x => x.Key,
                            d => d.Value.Id
                        ),
                        ConfigValueType.Field);

                    item.FlatDataConfigs = SetNewId(
                        item.DataConfigsAdditionalTyped.ExtraHints.FlatDataConfigs,
                        formulaIds.ToDictionary(
                            x => x.Key,
                            x => x.Value.Id
                        ),
                        ConfigValueType.Formula);
                }
            }
        }

        /// <summary>
        /// Adds the clone to the application's formula collection and records old id → clone. The
        /// clone's Id is read later, when configs are remapped. Dictionary.Add throws if the same
        /// formula id is cloned twice.
        /// </summary>
        private void CloneFormulas(
        ApplicationFormula formula,
        Application app,
        Dictionary<int, ApplicationFormula> formulaIds)
        {
            ApplicationFormula newFormula = formula.Clone();
            app.ApplicationFormulas.Add(newFormula);
            formulaIds.Add(formula.Id, newFormula);
        }
        /// <summary>
        /// Attaches the bookmark clone to the new application, queues it for insert and records old
        /// id → clone for later remapping of button configs.
        /// </summary>
        private void CloneBookmarks(
        FilterBookmark filterBookmark,
        Application app,
        Dictionary<int, FilterBookmark> bookMarks)
        {
            FilterBookmark newFormula = filterBookmark.Clone();
            newFormula.Application = app;
            _db.Add(newFormula);
            bookMarks.Add(filterBookmark.Id, newFormula);
        }
        /// <summary>
        /// Moves an existing bookmark to the given application. DashboardId is reset to 0 and the
        /// bookmark is linked through the dashboard's FilterBookmarks collection instead.
        /// </summary>
        private void UpdateBookmarks(
            FilterBookmark bookmark,
            int appId,
            Dashboard dashboard)
        {
            bookmark.ApplicationId = appId;
            bookmark.DashboardId = 0;
            dashboard.FilterBookmarks.Add(bookmark);
        }
        /// <summary>
        /// Copies each calendar data set and returns new ApplicationDataSet links to the copies.
        /// Each copied field is recorded in newFieldIds so that model relationships and dashboard
        /// configs can later point at it.
        /// </summary>
        private async Task<List<ApplicationDataSet>> CloneCalendarAsync(
        string userId,
        int applicationId,
        List<ApplicationDataSet> calendars,
        Dictionary<int, DataSetField> newFieldIds)
        {
            var result = new List<ApplicationDataSet>();

            foreach (ApplicationDataSet calendar in calendars)
            {
                var dataSource = calendar.DataSet.DataSource;

                DataSet dataSet = _mapper.Map<DataSet>(calendar.DataSet);
                // Replaces leading digits of the name with the application id. For example,
                // "17_Calendar" with applicationId 42 becomes "42_Calendar". A name without
                // leading digits keeps its form.
                dataSet.Name = Regex.Replace(calendar.DataSet.Name, @"^\d+", $"{applicationId}");
                dataSet.CreateDate = DateTime.UtcNow;
                dataSet.OwnerId = userId;

                _db.DataSets.Add(dataSet);
                // Saving here gives dataSet its Id, which the warehouse table name below is built
                // from. This runs once per calendar.
                await _db.SaveChangesAsync();

                var duplicatedCalendar = _mapper.Map<ApplicationDataSet>(calendar);

                var dupFields = new List<DataSetField>();
                foreach (DataSetField field in calendar.DataSet.Fields)
                {
                    DataSetField fieldDuplicate = _mapper.Map<DataSetField>(field);
                    fieldDuplicate.DataSet = dataSet;
                    dupFields.Add(fieldDuplicate);

                    // Dictionary.Add throws if a field id is already present, such as when the
                    // same data set appears twice in calendars.
                    newFieldIds.Add(field.Id, fieldDuplicate);
                }

                var dupParameters = new List<DataSetParameter>();
                foreach (DataSetParameter parameterDupl in calendar.DataSet
                 .Parameters.Select(parameter => _mapper.Map<DataSetParameter>(parameter)))
                {
                    parameterDupl.DataSet = dataSet;
                    dupParameters.Add(parameterDupl);
                }

                // For warehouse sources, the physical table is copied under the new data set's
                // table name. The copy's QueryString parameter is then pointed at that table.
                // Other sources keep the parameters exactly as mapped.
                if (dataSource.Category == Category.DWH)
                {
                    IDataWarehouse dataWarehouseHandler = _dataSetsService.GetDataWarehouseHandler(dataSource);
                    var sourceSchemaName = await dataWarehouseHandler.GetTableSchemaNameAsync(dataSource.Id);
                    var sourceTableName = NamingHelper.GetDataSetTableName(calendar.DataSet.Id);
                    var duplicateTableName = NamingHelper.GetDataSetTableName(dataSet.Id);

                    await dataWarehouseHandler.DuplicateTableAsync(
                            sourceSchemaName,
                            sourceTableName,
                            duplicateTableName);

                    var queryString = await dataWarehouseHandler.
                    GetTableQueryStringAsync(dataSource.Id, duplicateTableName);

                    // Single throws unless exactly one parameter is named QueryString.
                    dupParameters.Single(p => p.Name == "QueryString")
                    .Value = queryString;
                }

                dataSet.Parameters = dupParameters;
                dataSet.Fields = dupFields;
                duplicatedCalendar.DataSet = dataSet;

                result.Add(duplicatedCalendar);
            }

            return result;
        }
        /// <summary>
        /// Rewrites navigation targets in image and button items so they open the copied dashboards
        /// and select the copied bookmarks.
        /// </summary>
        private void ChangeDashboardItemGraphConfig(
        Dashboard dashboard,
        Dictionary<int, FilterBookmark> bookMarkIds,
        Dictionary<int, Dashboard> dashboardIds)
        {
            foreach (DashboardItem item in dashboard.Items)
            {
                if (item.GraphType is GraphType.image or GraphType.button)
                {
                    if (item.GraphConfigsTyped != null)
                    {
                        // The stored JsonDocument is read-only, so its text is parsed into a
                        // mutable JsonNode tree.
                        JsonNode? config = JsonNode.Parse(item.GraphConfigsTyped.RootElement.ToString());

                        if (config != null)
                        {
                            JsonNode? action = config["action"];
                            JsonNode? dashboardChange = action?["navigation"]?["dashboard_change"];

                            // int.TryParse on ToString accepts both a JSON number and a numeric
                            // string. The replacement is always written back as a number.
                            if (dashboardChange != null &&
                            int.TryParse(dashboardChange.ToString(), out int dashChangeId))
                            {
                                if (dashboardIds.TryGetValue(dashChangeId, out Dashboard value))
                                {
                                    int newDashChangeId = value.Id;
                                    // Indexing through action and navigation cannot hit null here,
                                    // because dashboardChange was found under them.
                                    config["action"]["navigation"]["dashboard_change"] = newDashChangeId;
                                }

                            }

                            // Only buttons carry a bookmark selection. The lookup uses
                            // bookMarkIds, which is filled by CloneBookmarks.
                            if (item.GraphType is GraphType.button)
                            {
                                JsonNode? select = action?["bookmarks"]?["select"];

                                if (select != null &&
                                int.TryParse(select.ToString(), out int selectBookId))
                                {
                                    if (bookMarkIds.TryGetValue(selectBookId, out FilterBookmark value))
                                    {
                                        int newSelectdId = value.Id;
                                        config["action"]["bookmarks"]["select"] = newSelectdId;
                                    }
                                }

                            }

                            // The tree is serialized back even when no id was replaced.
                            item.GraphConfigsTyped = JsonSerializer.SerializeToDocument(config);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies the rows of the listed types that belong to app.OriginalId, then clones the model
        /// relationships. A single SaveChangesAsync at the end stores both sets of rows.
        /// </summary>
        private async Task DuplicateApplicationElements(Application app, Dictionary<int, DataSetField> newFieldIds)
        {
            Type[] types =
            {
            typeof(AppliedUserFilter),
            typeof(Restriction),
            typeof(Variable),
            };
            await DuplicateElements(app, types);

            // The relationships are loaded untracked, so the clones are new objects rather than
            // tracked originals.
            foreach (ModelRelationship model in 
            (await _db.ModelRelationships.AsNoTracking().Where(x => x.ApplicationId == app.OriginalId)
            .ToListAsync()).Select(model => model.Clone()))
            {
                // A side found in newFieldIds is repointed to the copied calendar field. Any other
                // side keeps its original field id.
                if (newFieldIds.Any())
                {
                    if (newFieldIds.TryGetValue(model.LeftFieldId, out DataSetField value))
                    {
                        model.LeftField = value;
                    }
                    if (newFieldIds.TryGetValue(model.RightFieldId, out DataSetField dataSetField))
                    {
                        model.RightField = dataSetField;
                    }
                }

                model.Application = app;
                _db.Add(model);
            }
            await _db.SaveChangesAsync();
        }

        /// <summary>
        /// Handles only types that implement IApplicationRelated; other types in the array are
        /// skipped. The clones are only added to the context and are saved by the caller.
        /// </summary>
        private async Task DuplicateElements(Application app, Type[] types)
        {
            foreach (System.Type type in types)
            {
                if (type.GetInterfaces().Contains(typeof(IApplicationRelated)))
                {
                    foreach (IApplicationRelated resourseRelation in await (_db.Set(type) as IQueryable<IApplicationRelated>)
                   .Where(x => x.ApplicationId == app.OriginalId)
                   .AsNoTracking().ToListAsync())
                    {

                        var clonedResourse = (IApplicationRelated)resourseRelation.Clone();
                        clonedResourse.Application = app;
                        _db.Add(clonedResourse);
                    }
                }
            }
        }
        /// <summary>
        /// Builds an old-id to new-id map for dashboards copied from another one (OriginalId not
        /// 0). Shared resources on the original dashboards are then moved onto the copies rather
        /// than duplicated. ToDictionary throws if two dashboards share an OriginalId.
        /// </summary>
        private async Task ReplaceDashboardsInSharedResources(Application app)
        {
            // The key is int? so that Contains can be compared with the nullable DashboardId in
            // the query.
            Dictionary<int?, int> dashboardIds = app.Dashboards.Where(x => x.OriginalId != 0).ToDictionary(x => (int?)x.OriginalId, x => x.Id);
            List<SharedResource> sourceResources = await _db.SharedResources.Where(x => dashboardIds.Keys.Contains(x.DashboardId)).ToListAsync();
            foreach (SharedResource sourceRes in sourceResources)
            {
                if (sourceRes.DashboardId.HasValue)
                {
                    sourceRes.DashboardId = dashboardIds[sourceRes.DashboardId];
                }
            }
            // UpdateRange only marks the rows as modified; they are written on the caller's next
            // save.
            _db.SharedResources.UpdateRange(sourceResources);
        }

        /// <summary>
        /// Rewrites Properties.Id on items whose own Type or Properties.Type equals the given type
        /// and whose id is in the map. The items are changed in place. The returned list holds the
        /// same objects in the same order.
        /// </summary>
        private List<DataConfigItem> SetNewId(
            List<DataConfigItem> items,
            Dictionary<int, int> ids,
            ConfigValueType type)
        {
            var withNewId = new List<DataConfigItem>();
            foreach (DataConfigItem item in items)
            {
                if (item.Type == type || item.Properties.Type == type)
                {
                    if (ids.TryGetValue(item.Properties.Id, out int value))
                    {
                        item.Properties.Id = value;
                    }

                }
                withNewId.Add(item);
            }

            return withNewId;
        }
        /// <summary>
        /// Dictionary form of the list overload. It keeps every key and rewrites Properties.Id in
        /// place on matching values. For example, with ids {7 → 30} and type Field, a value with
        /// Properties.Type Field and Id 7 ends with Id 30.
        /// </summary>
        private Dictionary<string, DataConfigItem> SetNewId(
            Dictionary<string, DataConfigItem> items,
            Dictionary<int, int> ids,
            ConfigValueType type)
        {
            var withNewId = new Dictionary<string, DataConfigItem>();
            foreach (KeyValuePair<string, DataConfigItem> item in items)
            {
                if (item.Value.Type == type || item.Value.Properties.Type == type)
                {
                    if (ids.TryGetValue(item.Value.Properties.Id, out int newId))
                    {
                        item.Value.Properties.Id = newId;
                    }
                }

                withNewId.Add(item.Key, item.Value);
            }

            return withNewId;
        }
    }
}
