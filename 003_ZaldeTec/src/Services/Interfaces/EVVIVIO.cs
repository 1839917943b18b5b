/*
 * Declares the service contracts the application layer codes against. They cover running queries
 * against data sources and ETL tables, building dashboard item results and filter value lists,
 * section access and restrictions, security rules, sub-dataset trees, connectors, authentication,
 * themes, user sessions and filter history. Lists of DataFilterGroup travel between several
 * contracts: IRestrictionsService returns one from GetApplicationRlsForCurrentUserAsync, and the
 * query, distinct-value and preview methods take the same type as rlsFilters. Filter state appears
 * as a list of lists of DataConfigItem in both IUrlFilterService and IUserFilterHistoryService.
 * Most asynchronous members end with an optional CancellationToken whose default value can never
 * be cancelled.
 */
namespace ZaldeTec.Services.Interfaces;

/// <summary>
/// Contract for turning data sources, ETL tables and dashboard configuration into query results,
/// graph results and distinct field values.
/// </summary>
public interface IQueryDataService
{
	/// <summary>
	/// maxRows has no default here, so every caller must pass it, even if only as null. The two
	/// flags that follow do have defaults: isDirectMode is true unless the caller says otherwise,
	/// and noCache is false.
	/// </summary>
	System.Threading.Tasks.Task<ZaldeTec.SerializationTypes.QueryResult> GetDataSourceQueryResultAsync(ZaldeTec.Database.Entities.DataSource dataSource, ZaldeTec.QueryBuilders.QueryBuilder query, System.Nullable<int> maxRows, bool isDirectMode = true, bool noCache = false, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	/// <summary>
	/// Takes the query as a ready string, where GetQueryResultAsync takes a QueryBuilder. maxRows
	/// defaults to 100, so a caller that omits it asks for 100 rows, not for an unlimited result.
	/// </summary>
	System.Threading.Tasks.Task<ZaldeTec.SerializationTypes.QueryResult> GetEtlQueryResultAsync(ZaldeTec.Database.Entities.ETL.EtlTable etlTable, string queryString, System.Nullable<int> maxRows = 100, bool noCache = false, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	/// <summary>
	/// Shares the ETL table parameter and the 100-row default with GetEtlQueryResultAsync. The
	/// extra etl flag defaults to false. Because noCache and etl are both bool and sit next to each
	/// other, positional arguments can swap them and still compile, so named arguments are the
	/// safer choice.
	/// </summary>
	System.Threading.Tasks.Task<ZaldeTec.SerializationTypes.QueryResult> GetQueryResultAsync(ZaldeTec.Database.Entities.ETL.EtlTable etlTable, ZaldeTec.QueryBuilders.QueryBuilder query, System.Nullable<int> maxRows = 100, bool noCache = false, bool etl = false, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	/// <summary>
	/// Returns only a bool, not query data. Here flatDataConfigs maps names to TypeProperties,
	/// whereas PrepareDashboardItemResultAsync maps them to DataConfigItem, so the two dictionaries
	/// cannot be passed to each other. Every parameter from conditionalDisplayDataConfigItem onward
	/// is optional.
	/// </summary>
	System.Threading.Tasks.Task<bool> GetIsEnabledValuesAsync(System.Collections.Generic.Dictionary<string, ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties.TypeProperties> flatDataConfigs, ZaldeTec.Database.Models.DashboardItem.DataConfigAdditional dataConfigAdditional, ZaldeTec.ViewModels.Dashboard.Item.DashboardItemViewOptionsViewModel viewOptions, int applicationId, ZaldeTec.Database.Entities.DataSource dataSource, ZaldeTec.Database.Models.Enums.GraphType graphType, System.Nullable<int> queryLimit, ZaldeTec.Core.SerializationTypes.DashboardItem.DataConfigItem conditionalDisplayDataConfigItem = null, ZaldeTec.Core.DTOs.DataSetFields.DataSetFieldDTO filterField = default(ZaldeTec.Core.DTOs.DataSetFields.DataSetFieldDTO), System.Nullable<ZaldeTec.Core.Enums.FilterType> filterType = default(System.Nullable<ZaldeTec.Core.Enums.FilterType>), System.Collections.Generic.List<string> values = null, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	/// <summary>
	/// Combines the dataConfigs dictionary, the additional config, the view options and the
	/// flattened DataConfigItem dictionary into one BaseGraphResult for the given graph type.
	/// exportMode defaults to false.
	/// </summary>
	System.Threading.Tasks.Task<ZaldeTec.SerializationTypes.GraphResults.BaseGraphResult> PrepareDashboardItemResultAsync(System.Collections.Generic.Dictionary<string, ZaldeTec.Database.Models.DashboardItem.DataConfig> dataConfigs, ZaldeTec.Database.Models.DashboardItem.DataConfigAdditional dataConfigAdditional, ZaldeTec.ViewModels.Dashboard.Item.DashboardItemViewOptionsViewModel viewOptions, int applicationId, ZaldeTec.Database.Entities.DataSource dataSource, ZaldeTec.Database.Models.Enums.GraphType graphType, System.Collections.Generic.Dictionary<string, ZaldeTec.Core.SerializationTypes.DashboardItem.DataConfigItem> flatDataConfigs, bool exportMode = false, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	/// <summary>
	/// limit comes before offset, and both are plain ints with no defaults. For example, (50, 100)
	/// asks for the third page of 50 values, not for 100 values starting at row 50.
	/// trimStringValues defaults to false.
	/// </summary>
	System.Threading.Tasks.Task<string[]> GetDistinctTableValuesByFieldIdAsync(int fieldId, int applicationId, System.Collections.Generic.List<ZaldeTec.SerializationTypes.DashboardItem.DataFilterGroup> rlsFilters, int limit, int offset, System.Collections.Generic.IEnumerable<ZaldeTec.Core.SerializationTypes.DashboardItem.DataConfigItem> sortConfig = null, bool trimStringValues = false, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	/// <summary>
	/// This overload needs only the field id and returns a bare string array. It has no application
	/// id, no rlsFilters and no paging arguments.
	/// </summary>
	System.Threading.Tasks.Task<string[]> GetDistinctTableValuesByFieldId(int fieldId, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	/// <summary>
	/// This overload wraps its result in an IOperationResult carrying FilterResultWithCount.
	/// dataFilters, origDataFilters and rlsFilters all have the same list type. Swapping them
	/// compiles without error, so argument order is the only thing that keeps them apart.
	/// </summary>
	System.Threading.Tasks.Task<ZaldeTec.Core.Operations.IOperationResult<ZaldeTec.SerializationTypes.FilterResultWithCount>> GetDistinctTableValuesByFieldId(int applicationId, ZaldeTec.ViewModels.Paginator.FilterOptionsInputPaginator filterOptionsInputPaginator, System.Collections.Generic.List<ZaldeTec.SerializationTypes.DashboardItem.DataFilterGroup> dataFilters, System.Collections.Generic.List<ZaldeTec.SerializationTypes.DashboardItem.DataFilterGroup> origDataFilters, System.Collections.Generic.List<ZaldeTec.SerializationTypes.DashboardItem.DataFilterGroup> rlsFilters, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	/// <summary>
	/// Takes the values already checked for the field, along with rlsFilters, and returns the
	/// candidate values as a list of strings.
	/// </summary>
	System.Threading.Tasks.Task<System.Collections.Generic.List<string>> GetPossibleFilterValuesAsync(int applicationId, int fieldId, System.Collections.Generic.List<string> checkedValues, System.Collections.Generic.List<ZaldeTec.SerializationTypes.DashboardItem.DataFilterGroup> rlsFilters, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	/// <summary>
	/// Columns named in omitColumnNames are passed separately from rlsFilters. The return type is
	/// QueryData, not QueryResult.
	/// </summary>
	System.Threading.Tasks.Task<ZaldeTec.SerializationTypes.QueryData> GetModelTablePreviewQueryDataAsync(ZaldeTec.Database.Entities.ETL.EtlTable etlTable, System.Collections.Generic.List<ZaldeTec.SerializationTypes.DashboardItem.DataFilterGroup> rlsFilters, System.Collections.Generic.IEnumerable<string> omitColumnNames, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	/// <summary>
	/// Takes a dataset and a list of transformation view models and returns QueryData. The method
	/// name has no Async suffix, even though the method returns a Task.
	/// </summary>
	System.Threading.Tasks.Task<ZaldeTec.SerializationTypes.QueryData> GetTransformedFileSourceQueryData(ZaldeTec.Database.Entities.DataSet dataset, System.Collections.Generic.List<ZaldeTec.ViewModels.DataSet.DataSetTransformationViewModel> transformations, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
}

/// <summary>
/// Contract for reading, saving and copying the reference lines of a dashboard item.
/// </summary>
public interface IReferenceLineService
{
	/// <summary>
	/// Looks reference lines up by dashboard item id. The collection comes back wrapped in an
	/// OperationResult.
	/// </summary>
	System.Threading.Tasks.Task<ZaldeTec.Core.Operations.OperationResult<System.Collections.Generic.IEnumerable<ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.ReferenceLineViewModel> >> GetAsync(int dashboardItemId, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	/// <summary>
	/// Takes the full set of models for one dashboard item id and returns the resulting set in the
	/// same wrapper that GetAsync uses.
	/// </summary>
	System.Threading.Tasks.Task<ZaldeTec.Core.Operations.OperationResult<System.Collections.Generic.IEnumerable<ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.ReferenceLineViewModel> >> CreateOrUpdateAsync(int dashboardItemId, System.Collections.Generic.IEnumerable<ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.ReferenceLineViewModel> models, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	/// <summary>
	/// The mapping is keyed by the original dashboard item's int id, and each value is the new
	/// DashboardItem entity, not its id. Its result is a plain collection rather than an
	/// OperationResult.
	/// </summary>
	System.Threading.Tasks.Task<System.Collections.Generic.ICollection<ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.ReferenceLineViewModel>> DuplicateReferenceLineAsync(System.Collections.Generic.IReadOnlyDictionary<int, ZaldeTec.Database.Entities.DashboardItem> originalToNewDashboardItemMapping, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
}

/// <summary>
/// Contract for listing the resources and rules linked to a resource that is identified by its id
/// together with a ResourceType.
/// </summary>
public interface IRelatedEntitiesService
{
	/// <summary>
	/// Neither method of this interface accepts a CancellationToken.
	/// </summary>
	System.Threading.Tasks.Task<ZaldeTec.SerializationTypes.Admin.Related.ConnectedResources> GetConnectedResourcesAsync(int resourceId, ZaldeTec.Database.Models.Enums.ResourceType resourceType);
	System.Threading.Tasks.Task<ZaldeTec.SerializationTypes.Admin.Related.ConnectedRules> GetConnectedRulesAsync(int resourceId, ZaldeTec.Database.Models.Enums.ResourceType resourceType);
}

/// <summary>
/// Contract for resource attributes, modifiers, lookups by type and id, and resource names.
/// </summary>
public interface IResourceService
{
	/// <summary>
	/// Synchronous. The nullable resourseType parameter lets a caller pass null. The result maps
	/// int keys to strings and comes back inside an IOperationResult.
	/// </summary>
	ZaldeTec.Core.Operations.IOperationResult<System.Collections.Generic.Dictionary<int, string> > GetModifiersForResources(System.Nullable<int> resourseType);
	System.Threading.Tasks.Task<ZaldeTec.Core.Operations.IOperationResult<System.Collections.Generic.IEnumerable<ZaldeTec.SerializationTypes.ResourceAttribute> >> GetResourceAttributesAsync(ZaldeTec.Services.ResourceService.Option option, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	System.Threading.Tasks.Task<ZaldeTec.Core.Operations.IOperationResult<System.Collections.Generic.IEnumerable<ZaldeTec.SerializationTypes.ResourceAttribute> >> GetApplicationsAttributesAsync(System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	/// <summary>
	/// Takes the type as a string, while GetModifiersForResources takes a nullable int. It returns
	/// an array of AttributeType inside an IOperationResult.
	/// </summary>
	ZaldeTec.Core.Operations.IOperationResult<ZaldeTec.Services.ResourceService.AttributeType[]> GetResourcesAttributes(string type);
	System.Threading.Tasks.Task<System.Collections.Generic.List<ZaldeTec.Services.ResourceService.ResourceViewRecord> > GetResourcesByTypeAsync(int id, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	/// <summary>
	/// TResource appears only in the return type, so C# type inference cannot determine it. Callers
	/// must therefore write both type arguments. TResource must be a reference type that implements
	/// IEntity&lt;TId&gt;, and id has to be of that same TId type.
	/// </summary>
	System.Threading.Tasks.Task<TResource> TryGetResourceAsync<TResource, TId>(TId id, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken))
		where TResource : class, ZaldeTec.Core.Interfaces.Models.IEntity<TId>;
	/// <summary>
	/// Synchronous and read-only. It maps each ResourceType to a read-only list of
	/// AllowOperationType.
	/// </summary>
	System.Collections.Generic.IReadOnlyDictionary<ZaldeTec.Database.Models.Enums.ResourceType, System.Collections.Generic.IReadOnlyList<ZaldeTec.Database.Models.Enums.AllowOperationType> > GetResourceTypeModifiers();
	/// <summary>
	/// The ids are passed as strings, not ints, and the method accepts no CancellationToken.
	/// </summary>
	System.Threading.Tasks.Task<System.Collections.Generic.List<string> > GetResourceNamesByListIdsAsync(ZaldeTec.Database.Models.Enums.ResourceType type, System.Collections.Generic.List<string> sourceIds);
}

/// <summary>
/// Contract for the restriction data of an application: the rlsFilters filter groups, omitted
/// fields and restriction records.
/// </summary>
public interface IRestrictionsService
{
	/// <summary>
	/// The application is identified by a Guid here, while most other members in this interface
	/// take an int. cToken has no default, so it must be passed.
	/// </summary>
	System.Threading.Tasks.Task<System.Collections.Generic.List<ZaldeTec.SerializationTypes.DashboardItem.DataFilterGroup> > GetApplicationRlsForCurrentUserAsync(System.Guid applicationId, System.Threading.CancellationToken cToken);
	/// <summary>
	/// Like GetOmitFieldsIdsAsync and ExistRLsOmitOnDataSetAsync, this method keys the application
	/// by Guid. It returns a single bool for the whole set of fields.
	/// </summary>
	System.Threading.Tasks.Task<bool> UserHasOmitsOnFieldsAsync(System.Collections.Generic.IEnumerable<ZaldeTec.Core.DTOs.DataSetFields.DataSetFieldDTO> fields, System.Guid applicationId, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken));
	System.Threading.Tasks.Task<System.Collections.Generic.List<int> > GetOmitFieldsIdsAsync(int datasetId, System.Guid applicationId, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	System.Threading.Tasks.Task<bool> ExistRLsOmitOnDataSetAsync(int datasetId, System.Guid applicationId, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken));
	/// <summary>
	/// Takes dataset ids and an int application id. ISectionAccessTablesService declares a method
	/// with the same name, but that one takes a user id and field DTOs and returns an
	/// OperationResult.
	/// </summary>
	System.Threading.Tasks.Task<System.Collections.Generic.List<ZaldeTec.Core.DTOs.ModelRelationships.ModelRelationshipDTO> > RemoveOmitFieldRelationshipsForUserAsync(System.Collections.Generic.IEnumerable<int> dataSetIds, int applicationId, System.Collections.Generic.List<ZaldeTec.Core.DTOs.ModelRelationships.ModelRelationshipDTO> modelRelationshipDtos, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	/// <summary>
	/// Returns RestrictionRepositoryModel records. UpdateRangeAsync takes the same model type, so a
	/// caller can read the records, edit them and write them back.
	/// </summary>
	System.Threading.Tasks.Task<System.Collections.Generic.List<ZaldeTec.Repositories.RepositoryModel.RestrictionRepositoryModel> > GetRestrictionsByAppIdAsync(int id, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	/// <summary>
	/// Returns a plain Task, so the caller gets no result object and learns of a failure only if
	/// the task faults.
	/// </summary>
	System.Threading.Tasks.Task UpdateRangeAsync(System.Collections.Generic.IEnumerable<ZaldeTec.Repositories.RepositoryModel.RestrictionRepositoryModel> entities, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
}

/// <summary>
/// Contract for the section access table of an application: creating, checking, updating,
/// duplicating and replacing it, managing its relationship, and working out what a given user may
/// see.
/// </summary>
public interface ISectionAccessTablesService
{
	/// <summary>
	/// The dataset id and the application id are both ints with no defaults. Passing them in the
	/// wrong order still compiles.
	/// </summary>
	System.Threading.Tasks.Task<ZaldeTec.Core.Operations.IOperationResult> CreateAsync(int datasetId, int applicationId, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	System.Threading.Tasks.Task<ZaldeTec.Core.Operations.IOperationResult> DeleteAsync(int id, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	System.Threading.Tasks.Task<ZaldeTec.Core.Operations.IOperationResult> CheckDataSetAsync(int datasetId, int applicationId, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	/// <summary>
	/// Keyed by application id, while UpdateAsync, RemoveRelationshipAsync and
	/// CreateOrUpdateRelationshipAsync are keyed by table id.
	/// </summary>
	System.Threading.Tasks.Task<ZaldeTec.Core.Operations.IOperationResult<ZaldeTec.Repositories.RepositoryModel.SectionAccess.SectionAccessTableRepositoryModel> > GetAsync(int applicationId, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	/// <summary>
	/// Returns the concrete OperationResult type, while most members of this interface return
	/// IOperationResult.
	/// </summary>
	System.Threading.Tasks.Task<ZaldeTec.Core.Operations.OperationResult<ZaldeTec.Repositories.RepositoryModel.SectionAccess.SectionAccessTableRepositoryModel> > UpdateAsync(int tableId, ZaldeTec.Repositories.RepositoryModel.SectionAccess.UpdateSectionAccessTableRepositoryModel model, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	/// <summary>
	/// Takes the user id as a string together with the field DTOs. shouldApplyRls and the nullable
	/// relatedFieldId are required parameters with no defaults. The result is a SectionAccessResult
	/// wrapping a DashboardRestrictionsSnapshot.
	/// </summary>
	System.Threading.Tasks.Task<ZaldeTec.Services.SectionAccess.OperationResults.SectionAccessResult<ZaldeTec.Services.SectionAccess.Snapshots.DashboardRestrictionsSnapshot> > GetDashboardRestrictionsForUserAsync(string userId, int applicationId, System.Collections.Generic.IEnumerable<ZaldeTec.Core.DTOs.DataSetFields.DataSetFieldDTO> fieldsDtos, bool shouldApplyRls, System.Nullable<int> relatedFieldId, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	System.Threading.Tasks.Task<ZaldeTec.Services.SectionAccess.OperationResults.SectionAccessResult<ZaldeTec.Services.SectionAccess.Snapshots.SectionAccessAccessSnapshot> > GetSectionAccessSnapshotForUserAsync(string userId, int applicationId, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	System.Threading.Tasks.Task<ZaldeTec.Core.Operations.OperationResult<System.Collections.Generic.IEnumerable<ZaldeTec.Core.DTOs.DataSetFields.DataSetFieldDTO> > > RemoveOmitFieldsForUserAsync(string userId, int applicationId, System.Collections.Generic.List<ZaldeTec.Core.DTOs.DataSetFields.DataSetFieldDTO> fieldsDtos, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	System.Threading.Tasks.Task<ZaldeTec.Core.Operations.OperationResult<System.Collections.Generic.List<ZaldeTec.Core.DTOs.ModelRelationships.ModelRelationshipDTO> > > RemoveOmitFieldRelationshipsForUserAsync(string userId, int applicationId, System.Collections.Generic.List<ZaldeTec.Core.DTOs.DataSetFields.DataSetFieldDTO> fieldDtos, System.Collections.Generic.List<ZaldeTec.Core.DTOs.ModelRelationships.ModelRelationshipDTO> modelRelationshipDtos, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	/// <summary>
	/// fieldsMapping maps one int to another, for example 12 to 87. It is passed alongside the
	/// source and target application ids.
	/// </summary>
	System.Threading.Tasks.Task<ZaldeTec.Core.Operations.IOperationResult<ZaldeTec.Repositories.RepositoryModel.SectionAccess.SectionAccessTableRepositoryModel> > DuplicateAsync(int sourceApplicationId, int targetApplicationId, System.Collections.Generic.IReadOnlyDictionary<int, int> fieldsMapping, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	/// <summary>
	/// The source and target application ids are both plain ints, so the direction of the operation
	/// rests only on argument order.
	/// </summary>
	System.Threading.Tasks.Task<ZaldeTec.Core.Operations.IOperationResult> ReplaceAsync(int sourceApplicationId, int targetApplicationId, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	System.Threading.Tasks.Task<ZaldeTec.Core.Operations.IOperationResult> RemoveRelationshipAsync(int tableId, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	System.Threading.Tasks.Task<ZaldeTec.Core.Operations.IOperationResult> CreateOrUpdateRelationshipAsync(int tableId, ZaldeTec.ViewModels.Relations.SectionAccessTableRelationshipViewModel input, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	/// <summary>
	/// Identifies the application by a Guid and accepts an optional, already loaded table model
	/// that defaults to null.
	/// </summary>
	System.Threading.Tasks.Task<ZaldeTec.Core.Operations.IOperationResult> CurrentUserHasAccessToMetaInformationAsync(System.Guid appId, ZaldeTec.Repositories.RepositoryModel.SectionAccess.SectionAccessTableRepositoryModel sectionAccessTable = null, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	/// <summary>
	/// currentUserId is optional and defaults to null.
	/// </summary>
	System.Threading.Tasks.Task<ZaldeTec.Core.Operations.IOperationResult> CheckAccessToTransformAsync(int applicationId, string currentUserId = null, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
}

/// <summary>
/// Contract for security rules: setting up default rules, updating a rule and resolving the
/// resource names for rule filters.
/// </summary>
public interface ISecurityRuleService
{
	/// <summary>
	/// Synchronous and returns nothing, so the caller receives no result to inspect.
	/// </summary>
	void InitDefaultRules();
	System.Threading.Tasks.Task<ZaldeTec.Core.Operations.IOperationResult<ZaldeTec.Database.Entities.SecurityRule> > UpdateAsync(int id, ZaldeTec.Database.Entities.SecurityRule entity, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	/// <summary>
	/// Unlike other members, this one takes the database context and a logger as arguments instead
	/// of a CancellationToken.
	/// </summary>
	System.Threading.Tasks.Task<System.Collections.Generic.List<ZaldeTec.Database.Entities.SecurityFilter> > GetNamesResourceAsync(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext context, ZaldeTec.DTOs.RulesDTOs.RuleFiltersDTO securityRule, Microsoft.Extensions.Logging.ILogger logger);
	System.Threading.Tasks.Task<System.Collections.Generic.List<ZaldeTec.Database.Entities.SecurityFilter> > GetShortResourceFiltersNameAsync(ZaldeTec.DTOs.RulesDTOs.RuleFiltersDTO securityRule);
}

public interface IShadowTablesCleanable
{
	/// <summary>
	/// This is the only member of the interface, so any type that can delete unused shadow tables
	/// can implement it.
	/// </summary>
	System.Threading.Tasks.Task DeleteUnusedShadowTablesAsync(System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
}

public interface ISharedResourcesService
{
	/// <summary>
	/// Takes a ticket string and returns a plain bool.
	/// </summary>
	System.Threading.Tasks.Task<bool> HasAccessibleByTicketAsync(string ticket, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken));
}

/// <summary>
/// Contract for the parent and child links between datasets and for their sub-dataset tree nodes.
/// </summary>
public interface ISubDatasetsService
{
	System.Threading.Tasks.Task<bool> CheckHasDatasetChildrenAsync(int parentDatasetId, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	System.Threading.Tasks.Task<ZaldeTec.Database.Entities.DataSet> GetParentAsync(int childDatasetId, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	/// <summary>
	/// Returns only the parent's id, as a nullable int, while GetParentAsync returns the parent
	/// DataSet entity.
	/// </summary>
	System.Threading.Tasks.Task<System.Nullable<int> > GetParentDatasetIdOrDefaultAsync(int childDatasetId, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	System.Threading.Tasks.Task<ZaldeTec.Database.Entities.DataSet> CreateSubDatasetAsync(ZaldeTec.Services.SubDatasets.CreateSubDatasetArgs createArgs, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	/// <summary>
	/// The caller supplies loadToStorage, a callback that receives a DataSet and a
	/// CancellationToken and returns a Task. Which datasets it is called for, and how often, is not
	/// fixed by this signature.
	/// </summary>
	System.Threading.Tasks.Task LoadTreeDataAsync(System.Func<ZaldeTec.Database.Entities.DataSet, System.Threading.CancellationToken, System.Threading.Tasks.Task> loadToStorage, ZaldeTec.Database.Entities.DataSet dataset, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	System.Threading.Tasks.Task<ZaldeTec.Core.Operations.IOperationResult> RemoveSubDatasetAsync(int datasetId, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	/// <summary>
	/// This overload takes a loaded DataSet, and the next one takes only the id. Both return a
	/// SubDatasetTreeNode.
	/// </summary>
	System.Threading.Tasks.Task<ZaldeTec.Database.Entities.SubDatasetTreeNode> GetSubDatasetTreeNodeAsync(ZaldeTec.Database.Entities.DataSet dataSet, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	System.Threading.Tasks.Task<ZaldeTec.Database.Entities.SubDatasetTreeNode> GetSubDatasetTreeNodeAsync(int dataSetId, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	/// <summary>
	/// Takes both the original and the duplicated DataSet and returns a plain Task.
	/// </summary>
	System.Threading.Tasks.Task DuplicateSubDatasetTreeNodeAsync(ZaldeTec.Database.Entities.DataSet originalDataSet, ZaldeTec.Database.Entities.DataSet duplicatedDataSet, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	System.Threading.Tasks.Task RemoveTreeNodesAssociatedDataSourceAsync(int dataSourceId, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
}

/// <summary>
/// Contract for starting database transactions on a context of type T. T must derive from the
/// Entity Framework Core DbContext.
/// </summary>
public interface ITransactionManager<T>
	where T : Microsoft.EntityFrameworkCore.DbContext
{
	/// <summary>
	/// Returns an IDbContextTransaction, which is disposable. In Entity Framework Core, disposing
	/// such a transaction without committing it rolls it back.
	/// </summary>
	System.Threading.Tasks.Task<Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction> BeginTransactionAsync(System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	/// <summary>
	/// Adds an explicit System.Data isolation level. The other overload omits that parameter.
	/// </summary>
	System.Threading.Tasks.Task<Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction> BeginTransactionAsync(System.Data.IsolationLevel isolationLevel, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	System.Threading.Tasks.Task<Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction> BeginTransactionIfNotExistsAsync(System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	/// <summary>
	/// Has the same two forms as BeginTransactionAsync, with or without an IsolationLevel.
	/// </summary>
	System.Threading.Tasks.Task<Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction> BeginTransactionIfNotExistsAsync(System.Data.IsolationLevel isolationLevel, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
}

public interface IUrlFilterService
{
	/// <summary>
	/// Parses an input string for an app and returns the filters as a list of lists of
	/// DataConfigItem, which is the same shape that IUserFilterHistoryService stores. It accepts no
	/// CancellationToken.
	/// </summary>
	System.Threading.Tasks.Task<System.Collections.Generic.List<System.Collections.Generic.List<ZaldeTec.Core.SerializationTypes.DashboardItem.DataConfigItem> > > GetAppliedFilters(int appId, string input);
}

public interface IUserAuthService
{
	/// <summary>
	/// With two string arguments, overload resolution selects this login-and-password form and its
	/// IOperationResult return.
	/// </summary>
	System.Threading.Tasks.Task<ZaldeTec.Core.Operations.IOperationResult<ZaldeTec.DTOs.UsersDTOs.AuthenticatedUserDto> > AuthenticateAsync(string login, string password, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	/// <summary>
	/// With one string argument, overload resolution selects this refresh-token form. It returns
	/// the concrete OperationResult type, not IOperationResult.
	/// </summary>
	System.Threading.Tasks.Task<ZaldeTec.Core.Operations.OperationResult<ZaldeTec.DTOs.UsersDTOs.AuthenticatedUserDto> > AuthenticateAsync(string refreshToken, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
}

/// <summary>
/// Generic contract for connectors of type T. T has no constraints, and the same T is used for the
/// settings that CheckConnectionAsync takes.
/// </summary>
public interface IUserConnectorService<T>
{
	System.Threading.Tasks.Task<bool> IsAnyConnectorEnabledAsync(System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	System.Threading.Tasks.Task<ZaldeTec.Core.Operations.IOperationResult<int> > GetConnectorsCountAsync(System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	System.Threading.Tasks.Task<ZaldeTec.Core.Operations.IOperationResult<T> > GetUserConnectorByUserIdAsync(string userId, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	/// <summary>
	/// Takes a BasePaginator and returns an IEnumerable of connectors. GetConnectorsPageAsync
	/// instead returns a PagedList.
	/// </summary>
	System.Threading.Tasks.Task<ZaldeTec.Core.Operations.IOperationResult<System.Collections.Generic.IEnumerable<T> > > GetAllConnectorsAsync(ZaldeTec.ViewModels.Paginator.BasePaginator paginator, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	/// <summary>
	/// paging, filter, sort and search all default to null, so a call that passes none of them is
	/// valid.
	/// </summary>
	System.Threading.Tasks.Task<ZaldeTec.Core.Operations.IOperationResult<ZaldeTec.Core.Query.PagedList<T> > > GetConnectorsPageAsync(ZaldeTec.Core.Query.Interfaces.IQueryPaging paging = null, ZaldeTec.Core.Query.Interfaces.IQueryFilter filter = null, System.Collections.Generic.IEnumerable<ZaldeTec.Core.Query.Interfaces.IQueryOrdering> sort = null, ZaldeTec.Core.Query.Interfaces.IQuerySearchFilter search = null, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	System.Threading.Tasks.Task<ZaldeTec.Core.Operations.IOperationResult<T> > GetConnectorByIdAsync(int id, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	/// <summary>
	/// The connector value goes in as T and comes back as T inside an IOperationResult.
	/// </summary>
	System.Threading.Tasks.Task<ZaldeTec.Core.Operations.IOperationResult<T> > CreateConnectorAsync(T value, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	System.Threading.Tasks.Task<ZaldeTec.Core.Operations.IOperationResult<T> > UpdateConnectorAsync(int id, T value, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	System.Threading.Tasks.Task<ZaldeTec.Core.Operations.IOperationResult> DeleteConnectorAsync(int id, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	System.Threading.Tasks.Task<bool> IsUserConnectorReferencesExistsAsync(string userId, int connectorId, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	/// <summary>
	/// afterSaveChanges has no default, so every caller must choose its value.
	/// </summary>
	System.Threading.Tasks.Task<ZaldeTec.Core.Operations.IOperationResult<bool> > AddUserConnectorReferenceByUserIdAsync(string userId, int connectorId, bool afterSaveChanges, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	/// <summary>
	/// Links a group to a connector unless the link exists; true when a link was added.
	/// </summary>
	System.Threading.Tasks.Task<ZaldeTec.Core.Operations.IOperationResult<bool> > AddUserGroupConnectorReferenceAsync(int groupId, int connectorId, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	System.Threading.Tasks.Task<ZaldeTec.Core.Operations.IOperationResult<System.Collections.Generic.IEnumerable<T> > > GetActiveConnectorsAsync(System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	/// <summary>
	/// Takes a T settings value instead of an id, so a caller can pass a connector that has not
	/// been saved.
	/// </summary>
	System.Threading.Tasks.Task<ZaldeTec.Core.Operations.IOperationResult> CheckConnectionAsync(T settings, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	System.Threading.Tasks.Task<bool> IsAnyLazyConnectorEnabledAsync(System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
}

/// <summary>
/// Contract for a user's filter history in an app. The history holds lists of lists of
/// DataConfigItem.
/// </summary>
public interface IUserFilterHistoryService
{
	/// <summary>
	/// initialState defaults to null. GetUserFilterHistoryAsync has the same optional parameter.
	/// </summary>
	System.Threading.Tasks.Task<ZaldeTec.Core.Infrastructure.Helpers.History<System.Collections.Generic.List<System.Collections.Generic.List<ZaldeTec.Core.SerializationTypes.DashboardItem.DataConfigItem> > > > GetOrCreateUserFilterHistoryAsync(string userId, int appId, System.Collections.Generic.List<System.Collections.Generic.List<ZaldeTec.Core.SerializationTypes.DashboardItem.DataConfigItem> > initialState = null, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	/// <summary>
	/// Takes the new filter state and returns the updated History object.
	/// </summary>
	System.Threading.Tasks.Task<ZaldeTec.Core.Infrastructure.Helpers.History<System.Collections.Generic.List<System.Collections.Generic.List<ZaldeTec.Core.SerializationTypes.DashboardItem.DataConfigItem> > > > UpdateUserFilterHistoryAsync(string userId, int appId, System.Collections.Generic.List<System.Collections.Generic.List<ZaldeTec.Core.SerializationTypes.DashboardItem.DataConfigItem> > userFilters, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	/// <summary>
	/// userAction defaults to the enum's zero value, (UserAction)0, and not to any named member.
	/// </summary>
	System.Threading.Tasks.Task<ZaldeTec.ViewModels.UserFilters.UserFiltersViewModel> GetUserFiltersFromHistoryAsync(string userId, int appId, ZaldeTec.Core.Enums.UserAction userAction = (ZaldeTec.Core.Enums.UserAction)0, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	System.Threading.Tasks.Task<ZaldeTec.Core.Infrastructure.Helpers.History<System.Collections.Generic.List<System.Collections.Generic.List<ZaldeTec.Core.SerializationTypes.DashboardItem.DataConfigItem> > > > GetUserFilterHistoryAsync(string userId, int appId, System.Collections.Generic.List<System.Collections.Generic.List<ZaldeTec.Core.SerializationTypes.DashboardItem.DataConfigItem> > initialState = null, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
}

/// <summary>
/// Contract for linking users to groups and for bulk changes to those links.
/// </summary>
public interface IUserGroupRelationshipsService
{
	/// <summary>
	/// Takes one user id and an array of group ids.
	/// </summary>
	System.Threading.Tasks.Task<ZaldeTec.Core.Operations.IOperationResult> AddOrUpdateGroupToUserAsync(string userId, int[] groupIds, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	System.Threading.Tasks.Task BulkDeleteGroupsForUsersAsync(string[] userIds, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken));
	/// <summary>
	/// Returns names as an IList of strings. It has no Async suffix and accepts no
	/// CancellationToken, and neither does GetUserGroupsIdsAsync.
	/// </summary>
	System.Threading.Tasks.Task<System.Collections.Generic.IList<string> > GetUserGroupNames(string userId);
	System.Threading.Tasks.Task<System.Collections.Generic.List<int> > GetUserGroupsIdsAsync(string userId);
	/// <summary>
	/// Takes one inactive flag for every listed user, together with the set of group ids.
	/// </summary>
	System.Threading.Tasks.Task<ZaldeTec.Core.Operations.IOperationResult> BulkChangeUsersGroupsAndInactiveFieldAsync(string[] usersIds, int[] groupsIds, bool inactive, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken));
	/// <summary>
	/// Writes an edit of the user: account fields, claims, the Active Directory login and the
	/// groups. Returns the user's group ids as they were before the edit.
	/// </summary>
	System.Threading.Tasks.Task<System.Collections.Generic.List<int> > UpdateUserClaimsAsync(ZaldeTec.Database.Entities.Identity.ZaldeTecUser user, ZaldeTec.ViewModels.Users.EditUserViewModel model, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
}

/// <summary>
/// Contract for getting, creating and clearing the UserSession of a user in an app.
/// </summary>
public interface IUserSessionManager
{
	/// <summary>
	/// The method name suggests the session can be absent, while GetOrCreateSessionAsync takes the
	/// same arguments.
	/// </summary>
	System.Threading.Tasks.Task<ZaldeTec.SerializationTypes.UserSession> GetSessionOrDefaultAsync(string userId, int appId, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	System.Threading.Tasks.Task<ZaldeTec.SerializationTypes.UserSession> GetOrCreateSessionAsync(string userId, int appId, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	System.Threading.Tasks.Task ClearSessionAsync(string userId, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	/// <summary>
	/// This overload is chosen by argument type. A string argument clears by user id, and an int
	/// argument, such as 7, clears by application id.
	/// </summary>
	System.Threading.Tasks.Task ClearSessionAsync(int applicationId, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
}

/// <summary>
/// Contract for reading, paging, creating, updating and deleting themes.
/// </summary>
public interface IUserThemesService
{
	System.Threading.Tasks.Task<ZaldeTec.Core.Operations.IOperationResult<ZaldeTec.Database.Entities.Theme> > GetAsync(int id, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	System.Threading.Tasks.Task<ZaldeTec.Core.Operations.IOperationResult<ZaldeTec.Core.Query.PagedList<ZaldeTec.ViewModels.Theme.UserPage.UserThemeResponse> > > GetPaginatedThemesAsync(ZaldeTec.ViewModels.Theme.ThemePageRequest pageRequest, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	System.Threading.Tasks.Task<ZaldeTec.Core.Operations.IOperationResult<ZaldeTec.Database.Entities.Theme> > CreateAsync(ZaldeTec.DTOs.ThemeDTOs.ThemeDTO theme, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	System.Threading.Tasks.Task<ZaldeTec.Core.Operations.IOperationResult<ZaldeTec.Database.Entities.Theme> > UpdateAsync(int id, ZaldeTec.DTOs.ThemeDTOs.ThemeDTO theme, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	/// <summary>
	/// DeleteAsync returns an IOperationResult carrying a Theme, just like CreateAsync and
	/// UpdateAsync.
	/// </summary>
	System.Threading.Tasks.Task<ZaldeTec.Core.Operations.IOperationResult<ZaldeTec.Database.Entities.Theme> > DeleteAsync(int id, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	System.Threading.Tasks.Task<ZaldeTec.Core.Operations.IOperationResult<ZaldeTec.Database.Entities.Theme> > GetAccessibleThemeAsync(int themeId, System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
	/// <summary>
	/// Returns a Theme directly, with no IOperationResult wrapper, unlike the other members of this
	/// interface.
	/// </summary>
	System.Threading.Tasks.Task<ZaldeTec.Database.Entities.Theme> GetDefaultOrSystemThemeAsync(System.Threading.CancellationToken cToken = default(System.Threading.CancellationToken));
}
