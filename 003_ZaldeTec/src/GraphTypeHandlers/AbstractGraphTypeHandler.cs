/*
 * Base for graph handlers that turn a dashboard item's data configs into a graph result, with
 * subclasses supplying the graph type, the result and an empty placeholder. A handler is made with
 * Copy, which gives a blank instance of the same subclass. InitializeHandler then supplies
 * services, data source and logger, and InitializeDataConfigs stores and prunes the configs
 * against the graph schema. After that, ExecuteQueryAsync builds and runs the query. All steps
 * share state through the protected properties, so the configs that are pruned and sorted here are
 * the ones later queries read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.DashboardQueryDTOs;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.QueryBuilders;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.ViewModels.Dashboard.Item;

namespace ZaldeTec.GraphTypeHandlers
{
    public abstract class AbstractGraphTypeHandler
    {
        public abstract GraphType GraphType { get; }
        public abstract Task<BaseGraphResult> GetResultAsync();
        public abstract IBaseGraphData GetEmptyGraphData();
        /// <summary>
        /// Row limit passed to query construction and execution; a subclass may override it, and
        /// null means no limit is passed.
        /// </summary>
        public virtual int? QueryLimit { get; } = 5000;

        protected ZaldeTecDatabaseContext DatabaseContext { get; private set; }
        protected IQueryDataService QueryDataService { get; private set; }
        protected IDataConfigService DataConfigService { get; private set; }
        protected IDashboardQueryService DashboardQueryService { get; private set; }
        /// <summary>
        /// Keyed by schema slot name; PrepareDataConfigs removes and trims entries in place, so the
        /// caller's dictionary changes too.
        /// </summary>
        protected Dictionary<string, DataConfig> DataConfigs { get; set; }
        protected DataConfigAdditional DataConfigAdditional { get; set; }
        protected IFilesService FilesService { get; private set; }
        protected DashboardItemViewOptionsViewModel ViewOptions { get; set; }
        protected SerializationTypes.QueryResult QueryResult { get; set; }
        protected int ApplicationId { get; private set; }
        protected DataSource DataSource { get; private set; }
        protected string QueryString { get; set; }
        protected List<GraphTypeSchemaDataConfig> GraphSchema { get; private set; }
        protected Dictionary<string, DataConfigItem> FlatDataConfigs { get; set; }
        protected ITraceEventsLogger<TraceEventsLog> TraceEventsLogger { get; private set; }
        protected IApplicationDataContainer ApplicationDataContainer { get; set; }
        protected IOptions<VisualizationSettings> VisualizationSettings { get; set; }
        protected bool ExportMode { get; set; }
        /// <summary>
        /// The handler's current state as the totals helper takes it; built anew on every read.
        /// </summary>
        protected GraphTypeHandlerTotalsDto TotalsDto => new(QueryLimit, TraceEventsLogger, DataConfigs, DataConfigAdditional, ViewOptions, FlatDataConfigs, ApplicationId, DataSource.Id, ExportMode);

        /// <summary>
        /// The constructors each set only a subset of state; the rest stays unset until
        /// InitializeHandler or InitializeDataConfigs runs.
        /// </summary>
        public AbstractGraphTypeHandler(ZaldeTecDatabaseContext db, Dictionary<string, DataConfig> dataConfigs, DataConfigAdditional dataConfigAdditional, DashboardItemViewOptionsViewModel viewOptions, SerializationTypes.QueryResult queryResult, bool exportMode)
        {
            this.DatabaseContext = db;
            this.DataConfigs = dataConfigs;
            this.DataConfigAdditional = dataConfigAdditional;
            this.ViewOptions = viewOptions;
            this.QueryResult = queryResult;
            this.ExportMode = exportMode;
        }

        public AbstractGraphTypeHandler(Dictionary<string, DataConfig> dataConfigs, DataConfigAdditional dataConfigAdditional, SerializationTypes.QueryResult queryResult)
        {
            this.DataConfigs = dataConfigs;
            this.DataConfigAdditional = dataConfigAdditional;
            this.QueryResult = queryResult;
        }

        public AbstractGraphTypeHandler(Dictionary<string, DataConfig> dataConfigs, DataConfigAdditional dataConfigAdditional, SerializationTypes.QueryResult queryResult, Dictionary<string, DataConfigItem> flatDataConfigs, string queryString)
        {
            this.DataConfigs = dataConfigs;
            this.DataConfigAdditional = dataConfigAdditional;
            this.QueryResult = queryResult;
            this.FlatDataConfigs = flatDataConfigs;
            this.QueryString = queryString;
        }

        public AbstractGraphTypeHandler()
        {
        }

        /// <summary>
        /// Builds a new instance through the subclass's public parameterless constructor, so each
        /// subclass needs one or GetConstructor returns null and Invoke fails; no state is carried
        /// over.
        /// </summary>
        internal AbstractGraphTypeHandler Copy()
        {
            return (AbstractGraphTypeHandler)this.GetType().GetConstructor(Type.EmptyTypes).Invoke(null);
        }

        protected virtual void PrepareDataConfigs(bool exportMode)
        {
            // Keys are collected and removed after the loop because a Dictionary cannot be changed
            // while it is being enumerated.
            var itemsToRemove = new List<string>();
            foreach (var item in this.DataConfigs)
            {
                var graphSchemaDataConfig = this.GraphSchema.FirstOrDefault(x => x.Name == item.Key);
                // A config with no schema slot of the same name is dropped.
                if (graphSchemaDataConfig == null)
                {
                    itemsToRemove.Add(item.Key);
                    continue;
                }
                else
                {
                    // MaxHandle wins when it is set and exceeded, otherwise Max applies: with 5
                    // items, MaxHandle 4 and Max 3 the data keeps 4; with MaxHandle 10 and Max 3
                    // it keeps 3.
                    if (graphSchemaDataConfig.MaxHandle != 0 && item.Value.Data.Count > graphSchemaDataConfig.MaxHandle)
                    {
                        item.Value.Data = item.Value.Data.Take(graphSchemaDataConfig.MaxHandle).ToList();
                    }
                    else if (item.Value.Data.Count > graphSchemaDataConfig.Max)
                    {
                        item.Value.Data = item.Value.Data.Take(graphSchemaDataConfig.Max).ToList();
                    }

                    // HideOn maps another slot's name to a count; once that slot holds at least
                    // that many items, this slot is removed. A key added twice is harmless because
                    // removing a missing key does nothing.
                    if (graphSchemaDataConfig.HideOn != null)
                    {
                        foreach (var group in graphSchemaDataConfig.HideOn)
                        {
                            if (this.DataConfigs.TryGetValue(group.Key, out var dataConfig) && dataConfig.Data.Count >= group.Value)
                            {
                                itemsToRemove.Add(item.Key);
                            }
                        }
                    }

                    // LockOn trims this slot to OverrideMax once the named slot reaches Qty items.
                    // The counts read are those left after any trimming done earlier in this loop,
                    // so the result can depend on dictionary order.
                    if (graphSchemaDataConfig.LockOn != null)
                    {
                        foreach (var lock_on in graphSchemaDataConfig.LockOn)
                        {
                            if (this.DataConfigs.TryGetValue(lock_on.Key, out var dataConfig) && dataConfig.Data.Count >= lock_on.Value.Qty)
                            {
                                item.Value.Data = item.Value.Data.Take(lock_on.Value.OverrideMax).ToList();
                            }
                        }
                    }
                }
            }

            foreach (var item in itemsToRemove)
            {
                this.DataConfigs.Remove(item);
            }
            if (this.DataConfigs != null)
            {
                // Runs after the removals, so sort entries are only built for measures that
                // survived pruning.
                this.GetDefaultSorting();
            }
        }

        /// <summary>
        /// Adds a descending field sort for each measure whose title is not already among the
        /// existing sort titles. Example: DataSort holds "Revenue" and the measures are Revenue and
        /// Cost, so one Cost entry is added. A repeat call adds nothing more for titled measures.
        /// </summary>
        protected virtual void GetDefaultSorting()
        {
            var measureDataConfigs = this.DataConfigs.Values.Where(x => x.Type == GraphDataConfigSchemaType.measures).ToList();
            var additionalConfigs = this.DataConfigAdditional.DataSort;
            // Empty or null sort titles are left out, so they never block a measure from getting a
            // default sort.
            var sortTitles = additionalConfigs == null || additionalConfigs.Count == 0
                ? Array.Empty<string>() : this.DataConfigAdditional.DataSort.Select(s => s.Properties.Title).Where(x => !x.IsNullOrEmptyString()).ToArray();
            var newConfigItems = measureDataConfigs.SelectMany(x => x.Data).Where(x => !sortTitles.Contains(x.Properties.Title)).Select(x =>
                new DataConfigItem(ConfigValueType.sort, new DataConfigItemProperties()
                {
                    Id = x.Properties.Id,
                    Title = x.Properties.Title,
                    SortType = ConfigSortType.Desc,
                    Type = ConfigValueType.field
                })).ToList();

            var dataSort = this.DataConfigAdditional;
            // Creates the sort list when missing so that AddRange has a target; new entries go
            // after any existing ones.
            if (dataSort.DataSort == null)
            {
                dataSort.DataSort = additionalConfigs = new List<DataConfigItem>();
            }
            this.DataConfigAdditional.DataSort.AddRange(newConfigItems);
        }

        /// <summary>
        /// Each optional argument overrides the stored state for this call only. Needs
        /// InitializeHandler first, because the logger, query service and data source are used.
        /// </summary>
        public async Task<SerializationTypes.QueryResult> ExecuteQueryAsync(Dictionary<string, DataConfig> dataConfigs = null, DataConfigAdditional dataConfigAdditional = null, Dictionary<string, DataConfigItem> flatDataConfigs = null, DashboardItemViewOptionsViewModel viewOptions = null, bool ignoreQueryLimit = false, bool isTotalPart = false)
        {
            QueryBuilder query = null;
            var dataConfigsForQuery = dataConfigs ?? this.DataConfigs;
            // Items flagged for hash titles get the first 15 characters of a hash of their formula
            // as title. The range throws if the hash is shorter, and the title is changed on the
            // shared config objects.
            foreach (var item in dataConfigsForQuery.Values.SelectMany(v => v.Data).Where(w => w.Properties.IsHashCodeTitle))
            {
                item.Properties.Title = CryptographyHelper.GetHash(item.Properties.Formula)[..15];
            }
            using (var scope = this.TraceEventsLogger.DeriveTraceEventsLogScope("Construct query in graph type handler"))
            {
                query = await this.DashboardQueryService.ConstructDashboardQueryAsync(
                    new DashboardQueryDTO()
                    {
                        ApplicationId = ApplicationId,
                        DataSourceType = DataSource.DataSourceType,
                        DataConfigs = dataConfigsForQuery,
                        DataConfigAdditional = dataConfigAdditional ?? this.DataConfigAdditional,
                        Options = viewOptions ?? this.ViewOptions,
                        Limit = ignoreQueryLimit ? null : this.QueryLimit,
                        TotalPart = isTotalPart
                    });
                scope.Log($"Result query: {query}");
            }

            SerializationTypes.QueryResult resultData = null;
            using (var scope = this.TraceEventsLogger.DeriveTraceEventsLogScope("Execute query in graph type handler"))
            {
                try
                {
                    resultData = await QueryDataService.GetDataSourceQueryResultAsync(
                         DataSource, query, ignoreQueryLimit ? null : this.QueryLimit);
                }
                catch (TokenMissingException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    throw new QueryHandleException(
                        message: $"{this.GraphType} graph error. Query: {e.Message}",
                        query.ToString());
                }
                // Restores formula titles where hashes were used above, then trims long string
                // values in the result rows.
                resultData.ReplaceHashCodeTitlesToFormulaOnMeasures(dataConfigsForQuery);
                resultData.QueryData.TrimStringValuesByMaxLength(this.TraceEventsLogger);
                return resultData;
            }
        }

        /// <summary>
        /// Stores the configs and schema, then prunes and sorts them; the returned dictionary is
        /// the same instance that was passed in, now changed. GraphSchema must not be null, because
        /// PrepareDataConfigs searches it.
        /// </summary>
        public Dictionary<string, DataConfig> InitializeDataConfigs(Dictionary<string, DataConfig> dataConfigs, DataConfigAdditional dataConfigAdditional, DashboardItemViewOptionsViewModel viewOptions, List<GraphTypeSchemaDataConfig> graphSchema, Dictionary<string, DataConfigItem> flatDataConfigs, bool exportMode, IApplicationDataContainer applicationDataContainer = null)
        {
            this.DataConfigs = dataConfigs;
            this.ViewOptions = viewOptions;
            this.DataConfigAdditional = dataConfigAdditional;
            this.GraphSchema = graphSchema;
            this.FlatDataConfigs = flatDataConfigs;
            this.ApplicationDataContainer = applicationDataContainer;
            this.PrepareDataConfigs(exportMode);
            return this.DataConfigs;
        }

        /// <summary>
        /// Supplies the services and query context that ExecuteQueryAsync and TotalsDto read.
        /// TotalsDto dereferences DataSource, so it fails if this has not run.
        /// </summary>
        public void InitializeHandler(ZaldeTecDatabaseContext db, IQueryDataService queryDataService, IDashboardQueryService dashboardQueryService, IDataConfigService dataConfigService, IFilesService filesService, IOptions<VisualizationSettings> visualizationSettings, SerializationTypes.QueryResult queryResult
            , int applicationId, DataSource dataSource, string queryString, ITraceEventsLogger<TraceEventsLog> traceEventsLogger, bool exportMode = false)
        {
            this.DatabaseContext = db;
            this.QueryDataService = queryDataService;
            this.DashboardQueryService = dashboardQueryService;
            this.DataConfigService = dataConfigService;
            this.FilesService = filesService;
            this.VisualizationSettings = visualizationSettings;
            this.QueryResult = queryResult;
            this.ApplicationId = applicationId;
            this.DataSource = dataSource;            
            this.QueryString = queryString;
            this.TraceEventsLogger = traceEventsLogger;
            this.ExportMode = exportMode;
        }

        /// <summary>
        /// Formats query text for logs and error messages.
        /// </summary>
        protected string GetQueryString(string mainQuery, string subquery)
        {
            return $"MainQuery: '{mainQuery}', Subquery: '{subquery}'";
        }

        protected string GetQueryString(string mainQuery, IEnumerable<string> subqueries)
        {
            // Null subqueries are skipped, and the rest are quoted and comma-joined; an empty list
            // leaves nothing after "Subqueries: ".
            return $"MainQuery: '{mainQuery}', Subqueries: " + string.Join(", ", subqueries.Where(x => x != null).Select(x => $"'{x}'"));
        }
    }
}
