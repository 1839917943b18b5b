/*
 * Builds an access audit for a set of user groups across eight resource kinds: models,
 * applications, directories, data sets, visualizations, themes, dashboards and data sources.
 * CollectAccessAuditDataForUserGroupAsync builds one group-scoped checker per kind and runs the
 * eight queries together. Each query selects and orders the candidate rows, then applies the
 * optional name filter and asks the checker for modifiers. The matched entities are then mapped by
 * CreateResourceValue into id, name and parent-description triples. The GetModifiersAsync
 * overloads do the same mapping for an in-memory resource list checked through a caller-supplied
 * facade.
 */
using ZaldeTec.Database.DbContext;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Database.Entities;
using Directory = ZaldeTec.Database.Entities.Directory;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.RulesDTOs;
using ZaldeTec.Services.Access.Checkers.Base;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Access.Checkers.Base.ScopeUserInfo;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Infrastructure.Helpers;
using static ZaldeTec.DTOs.RulesDTOs.RulesAuditDto;
using ZaldeTec.Services.Access.Checkers;
using ZaldeTec.Core.QueryLogs;

namespace ZaldeTec.Services;

public sealed partial class AccessAuditor : IAccessAuditor
{
    /// <summary>
    /// The eight resource kinds this auditor has branches for, matching the cases of both
    /// GetModifiersAsync and ResourceModifiersForUserGroupsAsync.
    /// </summary>
    static private readonly HashSet<ResourceType> _supportedResourceTypes =
    [
        ResourceType.Model,
        ResourceType.Application,
        ResourceType.Directory,
        ResourceType.DataSet,
        ResourceType.Visualization,
        ResourceType.Theme,
        ResourceType.Dashboard,
        ResourceType.DataSource,
    ];

    /// <summary>
    /// Dispatches an in-memory list to the typed overload by resourceType. Cast requires every
    /// element to be of the entity type named in that branch. Any kind outside the eight cases
    /// throws NotImplementedException.
    /// </summary>
    private Task<IEnumerable<Modifiers<ResourceValue>>> GetModifiersAsync(
        ResourceType resourceType,
        IAccessCheckerFacade localChecker,
        List<IResource<int>> resources,
        CancellationToken cToken)
    {
        // The Model branch takes Application rows and goes to GetModelModifiersAsync, which
        // reshapes them into ModelApplication before checking.
        return resourceType switch
        {
            ResourceType.Directory => GetModifiersAsync(resources.Cast<Directory>().AsQueryable(), localChecker, cToken),
            ResourceType.Application => GetModifiersAsync(resources.Cast<Application>().AsQueryable(), localChecker, cToken),
            ResourceType.Model => GetModelModifiersAsync(resources.Cast<Application>().AsQueryable(), localChecker, cToken),
            ResourceType.DataSet => GetModifiersAsync(resources.Cast<DataSet>().AsQueryable(), localChecker, cToken),
            ResourceType.DataSource => GetModifiersAsync(resources.Cast<DataSource>().AsQueryable(), localChecker, cToken),
            ResourceType.Visualization => GetModifiersAsync(resources.Cast<Visualization>().AsQueryable(), localChecker, cToken),
            ResourceType.Theme => GetModifiersAsync(resources.Cast<Theme>().AsQueryable(), localChecker, cToken),
            ResourceType.Dashboard => GetModifiersAsync(resources.Cast<Dashboard>().AsQueryable(), localChecker, cToken),
            _ => throw new NotImplementedException($"Access audit not implemented for resourceType: {resourceType}")
        };
    }
    /// <summary>
    /// The facade computes modifiers for each entity, and Map swaps each entity for its
    /// ResourceValue. The Select is lazy, so CreateResourceValue runs only when the caller
    /// enumerates the result.
    /// </summary>
    private async Task<IEnumerable<Modifiers<ResourceValue>>> GetModifiersAsync<T>(
        IQueryable<T> resources,
        IAccessCheckerFacade localChecker,
        CancellationToken cToken) where T : class, IEntity<int>
    {
        return (await localChecker.WithModifiers<T, int>(resources, cToken))
            .AsEnumerable()
            .Select(m => m.Map(entity => CreateResourceValue(entity)));
    }

    /// <summary>
    /// Checks applications as models by reshaping each Application into a ModelApplication, the
    /// type the model checker is registered for.
    /// </summary>
    private async Task<IEnumerable<Modifiers<ResourceValue>>> GetModelModifiersAsync(
        IQueryable<Application> resources,
        IAccessCheckerFacade localChecker,
        CancellationToken cToken)
    {
        var modelsQuery = resources;
        Modifiers<ModelApplication>[] modelResults;
        
        var baseModelsQuery = modelsQuery.AsQueryable();

        // Copies only the listed fields, including the Directory and Owner navigations that
        // display names read later. Any other property keeps its ModelApplication default.
        var models = baseModelsQuery.Select(app => new ModelApplication
        {
            Id = app.Id,
            ExternalId = app.ExternalId,
            Name = app.Name,
            Description = app.Description,
            DirectoryId = app.DirectoryId,
            Directory = app.Directory,
            OwnerId = app.OwnerId,
            Owner = app.Owner,
            DatasourceId = app.DatasourceId,
            DateCreated = app.DateCreated,
            DateModified = app.DateModified,
            DatePublished = app.DatePublished,
            CreatedBy = app.CreatedBy,
            ModifiedBy = app.ModifiedBy
        });

        // Materialized once here so the checker's result is not re-evaluated when the mapping
        // below is enumerated.
        modelResults = (await localChecker
            .WithModifiers<ModelApplication, int>(models, cToken))
            .ToArray();


        return modelResults.ToArray().Select(m => m.Map(entity => CreateResourceValue(entity)));
    }

    /// <summary>
    /// Audits what the given user groups can reach, with no real signed-in user behind the check.
    /// The result is always a success; a failure in any of the eight queries surfaces as an
    /// exception from the awaited WhenAll.
    /// </summary>
    public async Task<IOperationResult<RulesAuditDto>> CollectAccessAuditDataForUserGroupAsync(ParamsAuditDataCollection auditParams, CancellationToken cToken = default)
    {
        // HasUreMother is set to false so the synthetic user gets no access from that flag,
        // leaving the group ids as the only basis for access.
        UserInfo userInfoMock = new UserInfo()
        {
            UserGroupIds = auditParams.UserGroupIds,
            HasUreMother = false
        };
        // One checker per entity type; the facade below hands each one back through GetChecker<T>.
        var checkers = new List<IAccessChecker>
        {
            CreateAccessCheckerForUserGroup<ModelApplication, int>(userInfoMock),
            CreateAccessCheckerForUserGroup<Application, int>(userInfoMock),
            CreateAccessCheckerForUserGroup<Directory, int>(userInfoMock),
            CreateAccessCheckerForUserGroup<DataSet, int>(userInfoMock),
            CreateAccessCheckerForUserGroup<Visualization, int>(userInfoMock),
            CreateAccessCheckerForUserGroup<Theme, int>(userInfoMock),
            CreateAccessCheckerForUserGroup<Dashboard, int>(userInfoMock),
            CreateAccessCheckerForUserGroup<DataSource, int>(userInfoMock)
        };
        var localChecker = new AccessCheckerFacade(_dbContext, userInfoMock, checkers);

        // The eight queries run concurrently, and WhenAll returns their arrays in argument order,
        // Model first and DataSource last. A missing Filters object gives every query a null name
        // filter.
        var controlResults = (await Task.WhenAll(
            ResourceModifiersForUserGroupsAsync(ResourceType.Model, auditParams.Filters?.Model, localChecker.GetChecker<ModelApplication>()),
            ResourceModifiersForUserGroupsAsync(ResourceType.Application, auditParams.Filters?.Application, localChecker.GetChecker<Application>()),
            ResourceModifiersForUserGroupsAsync(ResourceType.Directory, auditParams.Filters?.Directory, localChecker.GetChecker<Directory>()),
            ResourceModifiersForUserGroupsAsync(ResourceType.DataSet, auditParams.Filters?.Dataset, localChecker.GetChecker<DataSet>()),
            ResourceModifiersForUserGroupsAsync(ResourceType.Visualization, auditParams.Filters?.Visualization, localChecker.GetChecker<Visualization>()),
            ResourceModifiersForUserGroupsAsync(ResourceType.Theme, auditParams.Filters?.Theme, localChecker.GetChecker<Theme>()),
            ResourceModifiersForUserGroupsAsync(ResourceType.Dashboard, auditParams.Filters?.Dashboard, localChecker.GetChecker<Dashboard>()),
            ResourceModifiersForUserGroupsAsync(ResourceType.DataSource, auditParams.Filters?.Datasource, localChecker.GetChecker<DataSource>())
        ));
        RulesAuditDto auditData = new();

        // ApplyResults receives the eight arrays in the order above.
        auditData.ApplyResults(controlResults);

        return OperationResult<RulesAuditDto>.SuccessWith(auditData);
    }

    /// <summary>
    /// Builds a checker for T whose rules come from AccessCheckerRuleGetterWithUserGroupsFilter
    /// over the synthetic user. A type with no case, or a checker that does not implement
    /// IAccessChecker&lt;T, TId&gt;, leaves the result null and ends in the ArgumentException
    /// below.
    /// </summary>
    private IAccessChecker<T, TId> CreateAccessCheckerForUserGroup<T, TId>(UserInfo userInfoMock) where T : IEntity<TId>
    {
        IAccessChecker<T, TId>? localChecker = null;

        // Every call builds its own scope wrapper and rule getter, so checkers made by separate
        // calls share no instances.
        var scopeUserInfo    = new CurrentScopeUserInfoMock(userInfoMock);
        var ruleGetter       = new AccessCheckerRuleGetterWithUserGroupsFilter(_dbContext, scopeUserInfo, _resourceQueryFilterFactory);
        // Matches on the short type name, not the Type itself.
        switch (typeof(T).Name)
        {
            case nameof(Theme):
                localChecker = new ThemeAccessChecker(scopeUserInfo, ruleGetter, _resourceQueryFilterFactory, _traceLogger) as IAccessChecker<T, TId>;
                break;

            case nameof(Directory):
                localChecker = new DirectoryAccessChecker(scopeUserInfo, ruleGetter, _resourceQueryFilterFactory, _traceLogger) as IAccessChecker<T, TId>;
                break;

            // A dashboard checker needs an application checker and a directory checker, and the
            // application checker needs its own directory checker as well.
            case nameof(Dashboard):
                {
                    var directoryChecker    = new DirectoryAccessChecker(scopeUserInfo, ruleGetter, _resourceQueryFilterFactory, _traceLogger);
                    var appChecker          = new ApplicationAccessChecker(scopeUserInfo, ruleGetter, _resourceQueryFilterFactory, directoryChecker, _traceLogger);
                    localChecker            = new DashboardAccessChecker(scopeUserInfo, ruleGetter, _resourceQueryFilterFactory, appChecker, directoryChecker, _traceLogger) as IAccessChecker<T, TId>;
                }
                break;

            case nameof(Visualization):
                localChecker = new VizualizationAccessChecker(scopeUserInfo, ruleGetter, _resourceQueryFilterFactory, _traceLogger) as IAccessChecker<T, TId>;
                break;

            case nameof(DataSource):
                localChecker = new DataSourceAccessChecker(scopeUserInfo, ruleGetter, _resourceQueryFilterFactory, _traceLogger) as IAccessChecker<T, TId>;
                break;

            // A data set checker is built on an application checker, which in turn is built on a
            // directory checker.
            case nameof(DataSet):
                {
                    var directoryChecker    = new DirectoryAccessChecker(scopeUserInfo, ruleGetter, _resourceQueryFilterFactory, _traceLogger);
                    var appChecker          = new ApplicationAccessChecker(scopeUserInfo, ruleGetter, _resourceQueryFilterFactory, directoryChecker, _traceLogger);
                    localChecker            = new DataSetAccessChecker(scopeUserInfo, ruleGetter, _resourceQueryFilterFactory, appChecker, _traceLogger) as IAccessChecker<T, TId>;
                }
                break;

            // An application checker needs a directory checker.
            case nameof(Application):
                {
                    var directoryChecker    = new DirectoryAccessChecker(scopeUserInfo, ruleGetter, _resourceQueryFilterFactory, _traceLogger);
                    localChecker            = new ApplicationAccessChecker(scopeUserInfo, ruleGetter, _resourceQueryFilterFactory, directoryChecker, _traceLogger) as IAccessChecker<T, TId>;
                }
                break;

            // Models are checked with a ModelAccessChecker over a directory checker.
            case nameof(ModelApplication):
                {
                    var directoryChecker = new DirectoryAccessChecker(scopeUserInfo, ruleGetter, _resourceQueryFilterFactory, _traceLogger);
                    localChecker = new ModelAccessChecker(scopeUserInfo, ruleGetter, _resourceQueryFilterFactory, directoryChecker, _traceLogger) as IAccessChecker<T, TId>;
                }
                break;
        }

        // Reached with null whenever no case matched or the 'as' conversion failed.
        return localChecker ?? throw new ArgumentException($"Не удалось создать реализацию {typeof(IAccessChecker<T, TId>).Name} for {typeof(T).Name}");
    }

    /// <summary>
    /// Picks the base query for each kind, ordered by name and then by id so rows with equal names
    /// keep a stable order. The checker is converted with 'as' to the type each branch expects; a
    /// mismatched checker arrives as null.
    /// </summary>
    private Task<Modifiers<ResourceValue>[]> ResourceModifiersForUserGroupsAsync<T, TId>(
        ResourceType resourceType,
        StringFilter? nameFilter,
        IAccessChecker<T, TId> checker)
        where T : class, IEntity<TId>
    {
        // Applications and models both read the Applications table and keep only rows in Shared
        // directories. Directories are likewise limited to Shared ones, data sets exclude the
        // Default type and dashboards only public ones. Visualizations, themes and data sources
        // are not restricted.
        return resourceType switch
        {
            ResourceType.Application => GetResourceModifiersForUserGroupAsync((_dbContext.Applications
                .Include(a => a.Directory)
                .OrderBy(d => d.Name)
                .ThenBy(d => d.Id)
                .Where(a => a.Directory.DirectoryType == ZaldeTec.Database.Models.Enums.DirectoryType.Shared)
                ), nameFilter, checker as IAccessChecker<Application, int>),
            ResourceType.Model => GetModelsModifiersForUserGroupAsync((_dbContext.Applications
                .Include(a => a.Directory)
                .OrderBy(m => m.Name)
                .ThenBy(d => d.Id)
                .Where(a => a.Directory.DirectoryType == ZaldeTec.Database.Models.Enums.DirectoryType.Shared)
                ), nameFilter, checker as IAccessChecker<ModelApplication, int>),
            ResourceType.Directory =>  GetResourceModifiersForUserGroupAsync((_dbContext.Directories
                .OrderBy(d => d.Name)
                .ThenBy(d => d.Id)
                .Where(a => a.DirectoryType == ZaldeTec.Database.Models.Enums.DirectoryType.Shared)
                ), nameFilter, checker as IAccessChecker<Directory, int>),
            ResourceType.DataSet => GetResourceModifiersForUserGroupAsync((_dbContext.DataSets
                .OrderBy(ds => ds.Name)
                .ThenBy(d => d.Id)
                .Where(ds => ds.Type != DataSetType.Default)
                ), nameFilter, checker as IAccessChecker<DataSet, int>),
            ResourceType.Visualization => GetResourceModifiersForUserGroupAsync((_dbContext.Visualizations
                .OrderBy(v => v.Name)
                .ThenBy(d => d.Id)
                ), nameFilter, checker as IAccessChecker<Visualization, int>),
            ResourceType.Theme => GetResourceModifiersForUserGroupAsync((_dbContext.Themes
                .OrderBy(t => t.Name)
                .ThenBy(d => d.Id)
                ), nameFilter, checker as IAccessChecker<Theme, int>),
            ResourceType.Dashboard => GetResourceModifiersForUserGroupAsync((_dbContext.Dashboards
                .OrderBy(d => d.Name)
                .ThenBy(d => d.Id)
                .Where(d => d.IsPublic)
                ), nameFilter, checker as IAccessChecker<Dashboard, int>),
            ResourceType.DataSource => GetResourceModifiersForUserGroupAsync((_dbContext.DataSources
                .OrderBy(ds => ds.Name)
                .ThenBy(d => d.Id)
                ), nameFilter, checker as IAccessChecker<DataSource, int>),
            _ => throw new NotImplementedException($"ResourceModifiersForUserGroupAsync not implemented for resourceType: {resourceType}")
        };
    }
    /// <summary>
    /// Narrows the query to the name filter, then collects modifiers from the group checker and
    /// maps each entity to a ResourceValue.
    /// </summary>
    private async Task<Modifiers<ResourceValue>[]> GetResourceModifiersForUserGroupAsync<T, TId>(
        IQueryable<T> query,
        StringFilter? nameFilter,
        IAccessChecker<T, TId> checker) 
        where T : class, IEntity<TId>, IResource<int>
    {
        // The query is widened to IQueryable<IResource<int>> so the shared ApplyFilter extension
        // can run on it, then cast back to T. Only the Name part of IdNameFilter is set.
        IQueryable<IResource<int>> filteredQuery = query;
        filteredQuery = filteredQuery.ApplyFilter(new IdNameFilter() { Name = nameFilter });
        query = filteredQuery.Cast<T>();

        // ToArray materializes the mapping here, so CreateResourceValue runs before the method
        // returns.
        return (await checker.WithModifiersAsync(query))
            .Select(m => m.Map(entity => CreateResourceValue(entity)))
            .ToArray();
    }

    /// <summary>
    /// Filters the Applications query by name, adds includes and projects each row into a
    /// ModelApplication before the model checker sees it.
    /// </summary>
    private async Task<Modifiers<ResourceValue>[]> GetModelsModifiersForUserGroupAsync(
        IQueryable<Application> query,
        StringFilter? nameFilter,
        IAccessChecker<ModelApplication, int> checker)
    {
        IQueryable<IResource<int>> filteredQuery = query;
        filteredQuery = filteredQuery.ApplyFilter(new IdNameFilter() { Name = nameFilter });
        query = filteredQuery.Cast<Application>();

        // Includes are added after the filter and before the projection, while the query still has
        // the Application type.
        query = _includeService.AddNecessaryIncludes(query);

        var models = query.Select(app => new ModelApplication
        {
            Id = app.Id,
            ExternalId = app.ExternalId,
            Name = app.Name,
            Description = app.Description,
            DirectoryId = app.DirectoryId,
            Directory = app.Directory,
            OwnerId = app.OwnerId,
            Owner = app.Owner,
            DatasourceId = app.DatasourceId,
            DateCreated = app.DateCreated,
            DateModified = app.DateModified,
            DatePublished = app.DatePublished,
            CreatedBy = app.CreatedBy,
            ModifiedBy = app.ModifiedBy
        });

        // Checker output is materialized first, then mapped and materialized again, so the
        // returned array holds finished ResourceValues.
        return (await checker.WithModifiersAsync(models))
            .ToArray()
            .Select(m => m.Map(entity => CreateResourceValue(entity)))
            .ToArray();
    }

    /// <summary>
    /// Maps an entity to (id as text, display name, parent description) by pattern matching on its
    /// runtime type. The first case that matches wins.
    /// </summary>
    private ResourceValue CreateResourceValue<T>(T resource)
    {
        switch (resource)
        {
            case Directory directory:
                {
                    // A directory has no parent description, and its name goes through
                    // DirectoryDisplayName so personal directories show their owner.
                    return new ResourceValue(directory.Id.ToString(), DirectoryDisplayName(directory), string.Empty);
                }

            case Application app:
                {
                    // Reads app.Directory, so the directory must be loaded on the application.
                    return new ResourceValue(app.Id.ToString(), app.Name, DirectoryDisplayName(app.Directory));
                }

            case Dashboard dashboard:
                {
                    // The parent text is the localized ParentDirectoryApplication format, filled
                    // with the directory display name and the application name. It needs
                    // Application and Application.Directory loaded on the dashboard.
                    return new ResourceValue(dashboard.Id.ToString(), dashboard.Name, _resourceServiceLocalizer["ParentDirectoryApplication", DirectoryDisplayName(dashboard.Application.Directory), dashboard.Application.Name].ToString());
                }

            case DataSet dataSet:
                {
                    // The id and the data source name are read through an explicit EtlTable cast,
                    // which throws if the data set is not an EtlTable.
                    return new ResourceValue(((EtlTable)dataSet).Id.ToString(), dataSet.Name, _resourceServiceLocalizer["ParentDataSource", ((EtlTable)dataSet).DataSource.Name].ToString());
                }

            case DataSource dataSource:
                {
                    return new ResourceValue(dataSource.Id.ToString(), dataSource.Name, string.Empty);
                }

            case Theme theme:
                {
                    return new ResourceValue(theme.Id.ToString(), theme.Name, string.Empty);
                }

            case Visualization viz:
                {
                    return new ResourceValue(viz.Id.ToString(), viz.Name, string.Empty);
                }

            default:
                // Names the static type T rather than the runtime type of the resource.
                throw new NotSupportedException(_sharedLocalizer["NotSupportedAuditResourceType", typeof(T).Name]);
        }
    }

    /// <summary>
    /// A directory that is not Personal shows its own name. A personal directory with no owner
    /// shows a fixed English label. Otherwise it shows the owner's DisplayName, or UserName when
    /// that is null, followed by the localized "Personal" in parentheses, e.g. a null DisplayName
    /// and UserName "user1" give "user1 (…)".
    /// </summary>
    private string DirectoryDisplayName(Directory dir) => dir.DirectoryType != ZaldeTec.Database.Models.Enums.DirectoryType.Personal ? dir.Name :
        dir.Owner is null ? "unidentified personal directory" : $"{dir.Owner.DisplayName ?? dir.Owner.UserName} ({_sharedLocalizer["Personal"]})";
}
