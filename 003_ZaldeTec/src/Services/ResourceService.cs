/*
 * Answers lookup queries about resources: which operations each resource type allows, which shared
 * items of a type exist, which values a filter attribute can take, and the names behind stored
 * ids. The queries read the injected database context, Identity user store or user service, while
 * the operations table is static and read-only. GetResourcesAttributes advertises the attribute
 * keys each type offers, and GetResourceAttributesAsync returns the selectable values for one such
 * key, so the ResourceConstants strings tie the two together. Results come back either directly or
 * wrapped in operation results that carry caught exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.DataSource;

namespace ZaldeTec.Services;

public partial class ResourceService : IResourceService
{
    #region Members

    /// <summary>
    /// EF Core context behind every database query here; the queries built from it run only at the
    /// awaited ToListAsync, ToArrayAsync, ToDictionaryAsync or FindAsync call.
    /// </summary>
    private readonly ZaldeTecDatabaseContext _db;
    /// <summary>
    /// Supplies the id-to-user-name dictionary used to label owner options, and the raw id and
    /// email lists for user attributes.
    /// </summary>
    private readonly IUsersService _usersService;
    /// <summary>
    /// Used only for its Users query when listing user resources.
    /// </summary>
    private readonly UserManager<ZaldeTecUser> _userManager;
    /// <summary>
    /// Localizes fixed labels and the parent captions attached to options; its keys take parent
    /// names as format arguments.
    /// </summary>
    private readonly IStringLocalizer<ResourceService> _localizer;
    /// <summary>
    /// Supplies the shared word appended to owner names for personal directories in
    /// GetApplicationsAttributesAsync.
    /// </summary>
    private readonly IStringLocalizer<SharedResource> _sharedLocalizer;

    /// <summary>
    /// This table lists the operations each resource type allows. It is the single source for
    /// GetResourceTypeModifiers and GetModifiersForResources. Visualization has no View, and a type
    /// missing from the table makes GetModifiersForResources return an error. The lists are those
    /// of ResourceServiceProxy.ResourceTypeModifiers, which name the current resource types and operations.
    /// </summary>
    private static readonly IReadOnlyDictionary<ResourceType, IReadOnlyList<AllowOperationType>>
        ResourceTypeModifiers =
            new Dictionary<ResourceType, IReadOnlyList<AllowOperationType>>
            {
                { ResourceType.Directory,
                    new List<AllowOperationType>
                        { AllowOperationType.Read, AllowOperationType.Create, AllowOperationType.Update, AllowOperationType.Delete,
                          AllowOperationType.Publish, AllowOperationType.ChangeOwner } },
                { ResourceType.Application,
                    new List<AllowOperationType>
                    {
                        AllowOperationType.Read, AllowOperationType.Create, AllowOperationType.Update, AllowOperationType.Delete,
                        AllowOperationType.Publish, AllowOperationType.ChangeOwner, AllowOperationType.Duplicate, AllowOperationType.Export,
                        AllowOperationType.ExportData
                    } },
                { ResourceType.Dashboard,
                    new List<AllowOperationType>
                    {
                        AllowOperationType.Read, AllowOperationType.Create, AllowOperationType.Update, AllowOperationType.Delete,
                        AllowOperationType.Duplicate
                    } },
                { ResourceType.DataSource, new List<AllowOperationType>
                {
                    AllowOperationType.Read, AllowOperationType.Create, AllowOperationType.Update, AllowOperationType.Delete
                } },
                { ResourceType.DataSet, new List<AllowOperationType>
                {
                    AllowOperationType.Read, AllowOperationType.Create, AllowOperationType.Update, AllowOperationType.Delete,
                    AllowOperationType.Duplicate
                } },
                { ResourceType.User, new List<AllowOperationType>
                {
                    AllowOperationType.Read, AllowOperationType.Create, AllowOperationType.Update, AllowOperationType.Delete
                } },
                { ResourceType.License, new List<AllowOperationType>
                {
                    AllowOperationType.Read, AllowOperationType.Create, AllowOperationType.Update, AllowOperationType.Delete
                } },
                { ResourceType.Model, new List<AllowOperationType>
                {
                    AllowOperationType.Read, AllowOperationType.Update
                } },
                { ResourceType.DataSetField, new List<AllowOperationType>
                {
                    AllowOperationType.Read, AllowOperationType.Update
                } },
                { ResourceType.DashboardItem, new List<AllowOperationType>
                {
                    AllowOperationType.Read, AllowOperationType.Update
                } },
                { ResourceType.Theme, new List<AllowOperationType>
                {
                    AllowOperationType.Create
                } },
                { ResourceType.Visualization, new List<AllowOperationType>
                {
                    AllowOperationType.Create, AllowOperationType.Update, AllowOperationType.Delete
                } }
            };
    #endregion

    #region Constructor

    /// <summary>
    /// Keeps the injected dependencies for the lifetime of the service; nothing is queried here.
    /// </summary>
    public ResourceService(ZaldeTecDatabaseContext db, IUsersService usersService, UserManager<ZaldeTecUser> userManager, IStringLocalizer<ResourceService> localizer,
        IStringLocalizer<SharedResource> sharedLocalizer, ICachedCurrentScopeUserInfo currentScopeUserInfo)
    {
        _db = db;
        _usersService = usersService;
        _userManager = userManager;
        _localizer = localizer;
        _sharedLocalizer = sharedLocalizer;
    }

    #endregion

    #region Public Interface

    /// <summary>
    /// Returns the static table itself, so every caller sees the same instance and the same order
    /// of operations per type.
    /// </summary>
    public IReadOnlyDictionary<ResourceType, IReadOnlyList<AllowOperationType>> GetResourceTypeModifiers() => ResourceTypeModifiers;

    /// <summary>
    /// Lists the items of one resource type as title, value and parent triples, each list sorted by
    /// name. Directories, applications and dashboards are limited to what sits in shared
    /// directories; data sources, data sets, users and themes are listed in full.
    /// </summary>
    public async Task<List<ResourceViewRecord>> GetResourcesByTypeAsync(int id, CancellationToken cToken = default)
    {
        List<ResourceViewRecord> resources;

        // The int is cast without a range check. Any value with no case here, including
        // Visualization and undefined numbers, falls to default and returns an empty list.
        switch ((ResourceType)id)
        {
            case ResourceType.Directory:
                // Value is the directory id as a string; directories carry no parent title.
                resources = await _db.Directories
                    .Where(w => w.DirectoryType == DirectoryType.Shared)
                    .OrderBy(o => o.Name).Select(s => new ResourceViewRecord(s.Name, s.Id.ToString(), null))
                    .ToListAsync(cToken);
                break;

            case ResourceType.Application:
                // For applications the Value is ExternalId.
                resources = await _db.Applications
                    .Where(x => x.Directory.DirectoryType == DirectoryType.Shared)
                    .OrderBy(o => o.Name).Select(s => new ResourceViewRecord(s.Name, s.ExternalId.ToString(), s.Directory.Name))
                    .ToListAsync(cToken);

                break;

            case ResourceType.Dashboard:
                // Two queries: the ids of applications in shared directories are loaded into
                // memory first, then sent as an IN filter so only public dashboards of those
                // applications are listed, each captioned with its application name.
                var publicApps = await _db.Applications
                    .Where(x => x.Directory.DirectoryType == DirectoryType.Shared)
                    .Select(x => x.Id)
                    .ToListAsync(cToken);

                resources = await _db.Dashboards
                    .Where(x => x.IsPublic && publicApps.Contains(x.ApplicationId))
                    .OrderBy(o => o.Name).Select(s => new ResourceViewRecord(s.Name, s.Id.ToString(), s.Application.Name))
                    .ToListAsync(cToken);

                break;

            case ResourceType.DataSource:
                resources = await _db.DataSources
                    .OrderBy(o => o.Name).Select(s => new ResourceViewRecord(s.Name, s.Id.ToString(), null))
                    .ToListAsync(cToken);

                break;

            case ResourceType.DataSet:
                // The parent title is the owning data source's name.
                resources = await _db.DataSets
                    .OrderBy(o => o.Name).Select(s => new ResourceViewRecord(s.Name, s.Id.ToString(), s.DataSource.Name))
                    .ToListAsync(cToken);

                break;

            case ResourceType.User:
                // Users come from the Identity user store rather than the context, and their
                // UserName serves as both sort key and title.
                resources = await _userManager.Users
                    .OrderBy(o => o.UserName).Select(s => new ResourceViewRecord(s.UserName, s.Id.ToString(), null))
                    .ToListAsync(cToken);

                break;
            case ResourceType.Theme:
                resources = await _db.Themes
                    .OrderBy(t => t.Name).Select(t => new ResourceViewRecord(t.Name, t.Id.ToString(), null))
                    .ToListAsync(cToken);

                break;

            default:
                resources = new List<ResourceViewRecord>();
                break;
        }

        return resources;
    }

    /// <summary>
    /// Encodes allowed operations as one string per type, keyed by the type's int value. With no
    /// argument every table entry is emitted; with a type, only that entry. Each string joins the
    /// description or name of each operation in table order with no separator, so for Model, whose
    /// list is Read then Update, the value is Read's text followed directly by Update's.
    /// </summary>
    public IOperationResult<Dictionary<int, string>> GetModifiersForResources(int? resourseType)
    {
        try
        {
            var modifiersDictionary = new Dictionary<int, string>();

            if (!resourseType.HasValue)
            {
                foreach (var (resourceValue, modifiers) in ResourceTypeModifiers)
                {
                    modifiersDictionary[(int)resourceValue] = string.Concat(modifiers
                        .Select(x => x.GetEnumDescriptionOrName()));
                }

                return OperationResult.Success(modifiersDictionary);
            }

            // A number that is not a key of the table makes the indexer throw
            // KeyNotFoundException, which the catch below turns into an error result instead of
            // letting it escape.
            modifiersDictionary[resourseType.Value] = string.Concat(ResourceTypeModifiers[(ResourceType)resourseType.Value]
                .Select(x => x.GetEnumDescriptionOrName()));

            return OperationResult.Success(modifiersDictionary);
        }
        catch (Exception e)
        {
            return OperationResult.Error<Dictionary<int, string>>(e);
        }
    }

    /// <summary>
    /// Returns the values one filter attribute of one resource type can take, as title and value
    /// options sorted by title. The type string is parsed case-insensitively; when it parses, the
    /// per-type switch fills the options for the requested attribute, and the attribute switch
    /// afterwards handles the two attributes whose values do not depend on stored data. Any
    /// exception becomes an error result.
    /// </summary>
    public async Task<IOperationResult<IEnumerable<ResourceAttribute>>> GetResourceAttributesAsync(Option option, CancellationToken cToken = default)
    {
        try
        {
            var arrayOptions = Array.Empty<ResourceAttribute>();
            // Enum.TryParse also accepts numeric strings, so "3" selects the type with value 3,
            // and a number with no branch below, defined or not, reaches default. A null or
            // unrecognized name skips the per-type switch, leaving only the attribute switch to
            // produce options.
            if (Enum.TryParse<ResourceType>(option.ResourceType, ignoreCase: true, out ResourceType resourceType))
            {
                switch (resourceType)
                {
                    case ResourceType.User:
                        
                        # region Users

                        // The user-name dictionary feeds the USER_NAME and MODIFIED_BY branches.
                        var usersDictionary = await _usersService.GetUserNamesByIdsDictionary(cToken);

                        switch (option.ResourceAttribute)
                        {
                            case ResourceConstants.ID:
                                // Each id serves as both title and value; Distinct drops repeats.
                                var userIdMap = await _usersService.Select(ResourceConstants.ID, cToken);
                                arrayOptions = userIdMap.Distinct()
                                    .Select(x => new ResourceAttribute(x, x))
                                    .ToArray();

                                break;
                            case ResourceConstants.USER_EMAIL:
                                var userLoginMap = await _usersService.Select(ResourceConstants.USER_EMAIL, cToken);
                                // Null entries are dropped before de-duplication, so no option has
                                // a null title.
                                arrayOptions = userLoginMap
                                    .Where(w => w != null)
                                    .Distinct()
                                    .Select(x => new ResourceAttribute(x, x))
                                    .ToArray();
                                break;
                            case ResourceConstants.USER_NAME:
                                // This and the MODIFIED_BY branch produce the same list: every
                                // user name from the dictionary as both title and value, so the
                                // filter compares by name, not by id.
                                arrayOptions = usersDictionary.Select(x => x.Value).Select(x => new ResourceAttribute(x, x))
                                    .ToArray();
                                break;
                            case ResourceConstants.MODIFIED_BY:
                                arrayOptions = usersDictionary.Select(x => x.Value).Select(x => new ResourceAttribute(x, x))
                                    .ToArray();
                                break;
                            case ResourceConstants.LICENSE_TYPE:
                                // Fixed options that do not read stored data; in each pair the
                                // first argument is the shown title and the second the value the
                                // filter compares against.
                                arrayOptions = new[]
                                {
                                    new ResourceAttribute("Base", "Analyst"),
                                    new ResourceAttribute("Pro", "Professional")
                                };
                                break;

                            case ResourceConstants.USER_GROUP_NAME:
                                // Names are de-duplicated in the query, so groups sharing a name
                                // yield one option; USER_GROUP_ID keeps such groups apart.
                                arrayOptions = await _db.Groups
                                    .OrderBy(o => o.Name).Select(s => s.Name).Distinct()
                                    .Select(groupName => new ResourceAttribute(groupName, groupName))
                                    .ToArrayAsync(cToken);
                                break;
                            
                            case ResourceConstants.USER_GROUP_ID:
                                // Unlike USER_GROUP_NAME, groups with equal names stay separate
                                // here, told apart by their ids.
                                arrayOptions = await GetGroupIdResourceAttributesAsync(cToken);
                                break;
                        }

                        # endregion 

                        break;

                    case ResourceType.Directory:

                        # region Directory

                        // Every directory attribute starts from this shared-only query, which each
                        // branch below extends.
                        var directories = _db.Directories.Where(x => x.DirectoryType == DirectoryType.Shared);
                        switch (option.ResourceAttribute)
                        {
                            case ResourceConstants.NAME:
                                arrayOptions = await directories
                                    .Select(x => new ResourceAttribute(x.Name, x.Name))
                                    .ToArrayAsync(cToken);
                                break;

                            case ResourceConstants.RESOURCE_ID:
                                // The id string is passed both as the value and as the third
                                // argument.
                                arrayOptions = await directories
                                    .Select(x => new ResourceAttribute(x.Name, x.Id.ToString(), x.Id.ToString()))
                                    .ToArrayAsync(cToken);
                                break;

                            case ResourceConstants.OWNER:
                                var usersDictionaryForDirectories =
                                    await _usersService.GetUserNamesByIdsDictionary(cToken);

                                // Owner ids are de-duplicated and null-filtered in the query; ids
                                // with no entry in the user dictionary are then dropped in memory,
                                // so each remaining option has a user name as title.
                                var ownerUserIds = await directories
                                    .Select(x => x.OwnerId)
                                    .Distinct()
                                    .Where(x => x != null)
                                    .ToListAsync(cToken);

                                arrayOptions = ownerUserIds.Where(usersDictionaryForDirectories.ContainsKey)
                                    .Select(ownerId => new ResourceAttribute(
                                        usersDictionaryForDirectories[ownerId], ownerId))
                                    .ToArray();
                                break;
                        }

                        # endregion

                        break;

                    case ResourceType.Application:

                        # region Application
                        
                        // Restricted to applications whose directory is shared; every branch below
                        // starts from this query.
                        var applications = _db.Applications
                            .Include(app => app.Directory)
                            .Where(x => x.Directory.DirectoryType == DirectoryType.Shared);

                        switch (option.ResourceAttribute)
                        {
                            case ResourceConstants.NAME:
                                arrayOptions = await applications
                                    .Select(x => new ResourceAttribute(x.Name, x.Name, null, x.Directory.Name))
                                    .ToArrayAsync(cToken);
                                break;

                            case ResourceConstants.RESOURCE_ID:
                                // The option value is the internal id and the third argument the
                                // external id. The localizer call sits in the final projection,
                                // which EF Core evaluates on the client per row after reading the
                                // directory name.
                                arrayOptions = await applications
                                    .Select(x => new ResourceAttribute(x.Name, x.Id.ToString(),
                                        x.ExternalId.ToString(),
                                        _localizer["ParentDirectory", x.Directory.Name].ToString()))
                                    .ToArrayAsync(cToken);
                                break;

                            case ResourceConstants.OWNER:
                                var usersDictionaryForApplications =
                                    await _usersService.GetUserNamesByIdsDictionary(cToken);

                                // Distinct works on owner and directory-name pairs, so an owner
                                // with applications in two directories comes back twice;
                                // DistinctBy on the value then keeps the first row per owner, and
                                // that row's directory becomes the caption.
                                var applicationsWithOwner = await applications
                                    .Select(x => new
                                        { x.OwnerId, DirectoryName = x.Directory.Name })
                                    .Where(x => x.OwnerId != null)
                                    .Distinct()
                                    .ToListAsync(cToken);

                                arrayOptions = applicationsWithOwner
                                    .Where(x => usersDictionaryForApplications.ContainsKey(x.OwnerId))
                                    .Select(x => new ResourceAttribute(
                                        usersDictionaryForApplications[x.OwnerId], x.OwnerId, null,
                                        _localizer["ParentDirectory", x.DirectoryName].ToString()))
                                    .DistinctBy(x => x.Value)
                                    .ToArray();

                                break;
                        }

                        # endregion

                        break;

                    case ResourceType.Dashboard:

                        # region Dashboard

                        // Dashboards count as shared when their application's directory is shared;
                        // the name and id branches do not require IsPublic.
                        var dashboards = _db.Dashboards
                            .Include(x => x.Application)
                            .Include(x => x.Application.Directory)
                            .Where(x => x.Application.Directory.DirectoryType == DirectoryType.Shared);

                        switch (option.ResourceAttribute)
                        {
                            case ResourceConstants.NAME:
                                arrayOptions = await dashboards.Select(x =>
                                    new ResourceAttribute(x.Name, x.Name, null,
                                        _localizer["ParentDirectoryApplication", x.Application.Directory.Name,
                                            x.Application.Name].ToString())).ToArrayAsync(cToken);
                                break;

                            case ResourceConstants.RESOURCE_ID:
                                arrayOptions = await dashboards.Select(x =>
                                    new ResourceAttribute(x.Name, x.Id.ToString(), x.Id.ToString(),
                                        _localizer["ParentDirectoryApplication", x.Application.Directory.Name,
                                            x.Application.Name].ToString())).ToArrayAsync(cToken);
                                break;

                            case ResourceConstants.OWNER:
                                var usersDictionaryForDashboards =
                                    await _usersService.GetUserNamesByIdsDictionary(cToken);

                                // Only the owner branch narrows further to public dashboards, by
                                // reassigning the query variable inside this branch.
                                dashboards = dashboards.Where(x => x.IsPublic);

                                var ownerIds = await dashboards.Select(x => x.OwnerId)
                                    .Where(x => x != null)
                                    .Distinct()
                                    .ToListAsync(cToken);

                                // Owners with no entry in the user dictionary are dropped, as in
                                // the other owner branches.
                                arrayOptions = ownerIds.Where(x => usersDictionaryForDashboards.ContainsKey(x))
                                    .Select(ownerId => new ResourceAttribute(usersDictionaryForDashboards[ownerId],
                                        ownerId)).ToArray();
                                break;
                        }

                        # endregion

                        break;

                    case ResourceType.Visualization:

                        # region Visualization

                        switch (option.ResourceAttribute)
                        {
                            case ResourceConstants.NAME:
                                // Visualizations are not filtered by directory or visibility in
                                // any branch.
                                arrayOptions = await _db.Visualizations
                                    .Select(x => new ResourceAttribute(x.Name, x.Name))
                                    .ToArrayAsync(cToken);
                                break;

                            case ResourceConstants.RESOURCE_ID:
                                arrayOptions = await _db.Visualizations.Select(x =>
                                        new ResourceAttribute(x.Name, x.Id.ToString(), x.Id.ToString()))
                                    .ToArrayAsync(cToken);
                                break;

                            case ResourceConstants.OWNER:
                                var usersDictionaryForVisualizations =
                                    await _usersService.GetUserNamesByIdsDictionary(cToken);

                                var ownerIds = await _db.Visualizations
                                    .Select(x => x.OwnerId)
                                    .Distinct()
                                    .Where(x => x != null)
                                    .ToListAsync(cToken);

                                arrayOptions =
                                    ownerIds.Where(x => usersDictionaryForVisualizations.ContainsKey(x))
                                        .Select(ownerId => new ResourceAttribute(
                                            usersDictionaryForVisualizations[ownerId], ownerId)).ToArray();
                                break;
                        }

                        # endregion

                        break;

                    case ResourceType.DataSource:

                        # region DataSource

                        switch (option.ResourceAttribute)
                        {
                            case ResourceConstants.NAME:
                                // Data sources are listed in full, with no parent caption.
                                arrayOptions = await _db.DataSources
                                    .Select(x => new ResourceAttribute(x.Name, x.Name)).ToArrayAsync(cToken);
                                break;

                            case ResourceConstants.RESOURCE_ID:
                                arrayOptions = await _db.DataSources.Select(x =>
                                    new ResourceAttribute(x.Name, x.Id.ToString(), x.Id.ToString())).ToArrayAsync(cToken);
                                break;

                            case ResourceConstants.OWNER:
                                var usersDictionaryForDataSources =
                                    await _usersService.GetUserNamesByIdsDictionary(cToken);

                                var ownerIds = await _db.DataSources
                                    .Select(x => x.OwnerId)
                                    .Distinct()
                                    .Where(x => x != null)
                                    .ToListAsync(cToken);

                                arrayOptions =
                                    ownerIds.Where(x => usersDictionaryForDataSources.ContainsKey(x))
                                        .Select(ownerId => new ResourceAttribute(
                                            usersDictionaryForDataSources[ownerId], ownerId)).ToArray();
                                break;
                        }

                        # endregion

                        break;

                    case ResourceType.DataSet:

                        # region DataSet

                        // The name and id branches caption each data set with its data source's
                        // name.
                        var dataSets = _db.DataSets.Include(x => x.DataSource);
                        switch (option.ResourceAttribute)
                        {
                            case ResourceConstants.NAME:
                                arrayOptions = await dataSets.Select(x =>
                                    new ResourceAttribute(x.Name, x.Name, null,
                                        _localizer["ParentDataSource", x.DataSource.Name].ToString())).ToArrayAsync(cToken);
                                break;

                            case ResourceConstants.RESOURCE_ID:
                                arrayOptions = await dataSets.Select(x =>
                                    new ResourceAttribute(x.Name, x.Id.ToString(), x.Id.ToString(),
                                        _localizer["ParentDataSource", x.DataSource.Name].ToString())).ToArrayAsync(cToken);
                                break;

                            case ResourceConstants.OWNER:
                                var usersDictionaryForDataSets =
                                    await _usersService.GetUserNamesByIdsDictionary(cToken);

                                // This reads all data sets, not the dataSets query above.
                                var ownerIds = await _db.DataSets
                                    .Select(x => x.OwnerId)
                                    .Distinct()
                                    .Where(x => x != null)
                                    .ToListAsync(cToken);

                                arrayOptions =
                                    ownerIds.Where(x => usersDictionaryForDataSets.ContainsKey(x))
                                        .Select(ownerId =>
                                            new ResourceAttribute(usersDictionaryForDataSets[ownerId], ownerId)).ToArray();
                                break;
                        }

                        # endregion

                        break;

                    case ResourceType.Theme:

                        # region Theme

                        switch (option.ResourceAttribute)
                        {
                            case ResourceConstants.NAME:
                                // Theme options carry an empty string as the parent caption, here
                                // and in the id branch.
                                arrayOptions = await _db.Themes
                                    .Select(x => new ResourceAttribute(x.Name, x.Name, null, string.Empty))
                                    .ToArrayAsync(cToken);
                                break;

                            case ResourceConstants.OWNER:
                                var usersDictionaryForThemes = await _usersService.GetUserNamesByIdsDictionary(cToken);

                                var ownerIds = await _db.Themes
                                    .Select(x => x.OwnerId)
                                    .Distinct()
                                    .Where(x => x != null)
                                    .ToListAsync(cToken);

                                arrayOptions = ownerIds.Where(x => usersDictionaryForThemes.ContainsKey(x))
                                    .Select(ownerId => new ResourceAttribute(usersDictionaryForThemes[ownerId],
                                        ownerId)).ToArray();
                                break;

                            case ResourceConstants.RESOURCE_ID:
                                arrayOptions = await _db.Themes
                                    .Select(x => new ResourceAttribute(x.Name, x.Id.ToString(), x.Id.ToString(),
                                        string.Empty))
                                    .ToArrayAsync(cToken);
                                break;
                        }

                        # endregion

                        break;

                    default:
                        // Types with no attribute branch return an empty
                        // list here. They never reach the IsDirect and DataSourceType switch
                        // below.
                        return OperationResult.Success(Array.Empty<ResourceAttribute>() as IEnumerable<ResourceAttribute>);
                }
            }

            // Runs after any per-type branch that ended with break, and when the type did not
            // parse. It matches only the two attributes whose values do not depend on stored data,
            // and on a match it replaces whatever the per-type switch produced.
            switch (option.ResourceAttribute)
            {
                case ResourceConstants.CONNECTION_TYPE:

                    # region Boolean

                    // The values "true" and "false" line up with the boolean type
                    // GetResourcesAttributes declares for this attribute; only the titles are
                    // localized.
                    arrayOptions = new[]
                    {
                        new ResourceAttribute(_localizer["directConnection"], "true"),
                        new ResourceAttribute(_localizer["loadDwhConnection"], "false")
                    };

                    # endregion

                    break;
                
                case ResourceConstants.DATASOURCE_TYPE:
                    
                    # region DataSourceType
                    
                    // Each data source type the helper reports becomes an option titled by its
                    // Title, with the DataSourceType member name as value; Enum.GetName yields
                    // null for a number outside the enum.
                    arrayOptions = DataHandlerHelper.GetDataSourceTypes()
                        .Select(x =>
                            new ResourceAttribute(x.Title,
                                Enum.GetName(typeof(DataSourceType), x.Type)))
                        .ToArray();
                    
                    # endregion
                    
                    break;
            }

            // The title ordering applies to every path reaching here; an attribute no branch
            // matched leaves the empty array set at the start.
            return OperationResult.Success(arrayOptions.OrderBy(x => x.Title).ToArray() as IEnumerable<ResourceAttribute>);
        }
        catch (Exception exception)
        {
            return OperationResult.Error<ResourceAttribute[]>(exception);
        }
    }

    /// <summary>
    /// Lists every application, not only shared ones, sorted by name, with internal id, external id
    /// and a parent caption. Personal directories are captioned by owner user name plus the
    /// localized word in parentheses, so owner name N and word P give "N (P)"; with no owner the
    /// result is " (P)", since concatenating null adds nothing.
    /// </summary>
    public async Task<IOperationResult<IEnumerable<ResourceAttribute>>> GetApplicationsAttributesAsync(CancellationToken cToken = default)
    {
        try
        {
            // Read once before the query so the projection captures a plain string rather than
            // calling the shared localizer per row.
            var personalDirName = (string)_sharedLocalizer["Personal"];

            var applications = await _db.Applications
                .OrderBy(app => app.Name)
                .Select(app => new ResourceAttribute(app.Name, app.Id.ToString(), app.ExternalId.ToString(),
                    _localizer["ParentDirectory",
                        app.Directory.DirectoryType == DirectoryType.Personal
                            ? (app.Directory.Owner != null ? app.Directory.Owner.UserName : null) + $" ({personalDirName})"
                            : app.Directory.Name]))
                .ToArrayAsync(cToken);

            return OperationResult.Success(applications as IEnumerable<ResourceAttribute>);
        }
        catch (Exception exception)
        {
            return OperationResult.Error<ResourceAttribute[]>(exception);
        }
    }

    /// <summary>
    /// This uses to get group id which uses in United groups expressions
    /// </summary>
    private async Task<ResourceAttribute[]> GetGroupIdResourceAttributesAsync(CancellationToken cToken)
    {
        // Groups are read, sorted by name, into memory as title and id-string pairs before names
        // are counted.
        var gAttribs = await _db.Groups
            .OrderBy(o => o.Name).Select(g => new { title = g.Name, value = g.Id.ToString() })
            .ToArrayAsync(cToken);

        //count in memory group names
        var existedNames = gAttribs.GroupBy(g => g.title).ToDictionary(e => e.Key, e => e.Count());

        // Every title is a key of existedNames, since both come from the same array. Example:
        // groups Sales with id 4, Sales with id 9 and Ops with id 2 give titles "Ops", "Sales (4)"
        // and "Sales (9)", in the name order from the query.
        return gAttribs.Select(groupAttribute =>
        {
            // added value in title if group names (title) are identical
            var titleValue = groupAttribute.title;
            if (existedNames[titleValue] > 1)
            {
                titleValue = groupAttribute.title + " (" + groupAttribute.value + ")";
            }

            return new ResourceAttribute(titleValue, groupAttribute.value);
        }).ToArray();
    }

    #endregion

    #region Get attribute options

    /// <summary>
    /// Lists the filter attribute keys a resource type supports, each with a lowered type name:
    /// assignmentType is "string", and the data set connection key is "boolean". The type is
    /// compared case-insensitively; an unmatched type returns an empty array, and a null type
    /// throws from ToLower before any comparison.
    /// </summary>
    public IOperationResult<AttributeType[]> GetResourcesAttributes(string type)
    {
        var assignmentType = typeof(string).Name.ToLower();
        var attributeTypes = Array.Empty<AttributeType>();

        // User and Model are matched by literal strings, the rest by lowered enum member names.
        // Each match replaces the array, and because the names differ at most one applies.
        if (type.ToLower() == "user")
            attributeTypes = new AttributeType[]
            {
                new(ResourceConstants.ID, assignmentType),
                new(ResourceConstants.USER_NAME, assignmentType),
                new(ResourceConstants.USER_EMAIL, assignmentType),
                new(ResourceConstants.MODIFIED_BY, assignmentType),
                new(ResourceConstants.LICENSE_TYPE, assignmentType),
                new(ResourceConstants.USER_GROUP_ID, assignmentType),
                new(ResourceConstants.USER_GROUP_NAME, assignmentType)
            };

        if (type.ToLower() == ResourceType.Directory.ToString().ToLower())
            attributeTypes = new AttributeType[]
            {
                new(ResourceConstants.NAME, assignmentType),
                new(ResourceConstants.RESOURCE_ID, assignmentType)
            };

        if (type.ToLower() == ResourceType.Application.ToString().ToLower())
            attributeTypes = new AttributeType[]
            {
                new(ResourceConstants.NAME, assignmentType),
                new(ResourceConstants.OWNER, assignmentType),
                new(ResourceConstants.RESOURCE_ID, assignmentType)
            };

        if (type.ToLower() == ResourceType.Dashboard.ToString().ToLower())
            attributeTypes = new AttributeType[]
            {
                new(ResourceConstants.NAME, assignmentType),
                new(ResourceConstants.OWNER, assignmentType),
                new(ResourceConstants.RESOURCE_ID, assignmentType)
            };

        // DATASOURCE_TYPE takes its values from the attribute switch in
        // GetResourceAttributesAsync, not from the per-type branch.
        if (type.ToLower() == ResourceType.DataSource.ToString().ToLower())
            attributeTypes = new AttributeType[]
            {
                new(ResourceConstants.NAME, assignmentType),
                new(ResourceConstants.OWNER, assignmentType),
                new(ResourceConstants.DATASOURCE_TYPE, assignmentType),
                new(ResourceConstants.RESOURCE_ID, assignmentType)
            };

        // CONNECTION_TYPE is the only key declared as boolean; its options are "true" and "false".
        if (type.ToLower() == ResourceType.DataSet.ToString().ToLower())
            attributeTypes = new AttributeType[]
            {
                new(ResourceConstants.NAME, assignmentType),
                new(ResourceConstants.OWNER, assignmentType),
                new(ResourceConstants.CONNECTION_TYPE, typeof(bool).Name.ToLower()),
                new(ResourceConstants.RESOURCE_ID, assignmentType)
            };

        // For Model, GetResourceAttributesAsync reaches its default branch, so these keys get no
        // value options from it.
        if (type.ToLower() == "model")
            attributeTypes = new AttributeType[]
            {
                new(ResourceConstants.NAME, assignmentType),
                new(ResourceConstants.OWNER, assignmentType),
                new(ResourceConstants.RESOURCE_ID, assignmentType)
            };

        if (type.ToLower() == ResourceType.Visualization.ToString().ToLower())
            attributeTypes = new AttributeType[]
            {
                new(ResourceConstants.NAME, assignmentType),
                new(ResourceConstants.OWNER, assignmentType),
                new(ResourceConstants.RESOURCE_ID, assignmentType)
            };

        if (type.ToLower() == ResourceType.Theme.ToString().ToLower())
            attributeTypes = new AttributeType[]
            {
                new(ResourceConstants.NAME, assignmentType),
                new(ResourceConstants.OWNER, assignmentType),
                new(ResourceConstants.RESOURCE_ID, assignmentType)
            };

        return OperationResult.Success(attributeTypes);
    }

    /// <summary>
    /// Loads one entity of any mapped type by primary key. FindAsync returns an entity the context
    /// already tracks without querying, otherwise it queries the database. When nothing is found an
    /// EntityException with a localized not-found message is thrown, so callers never receive null.
    /// </summary>
    public async Task<TResource> TryGetResourceAsync<TResource, TId>(TId id, CancellationToken cToken = default)
        where TResource : class, IEntity<TId>
    {
        var resource = await _db.Set<TResource>().FindAsync(new object[] { id }, cToken);

        if (resource == null)
        {
            // The message uses the localized text for the key "ResourceType", not the specific
            // type looked up, together with the requested id.
            var resourceName = _localizer[nameof(ResourceType)];
            throw new EntityException(_localizer["ResourceNotFound", resourceName, id]);
        }

        return resource;
    }

    /// <summary>
    /// Maps ids to display names, keeping the caller's order and length: each id found gets its
    /// entity's name and any other id is returned unchanged. Example: ids "5" and "x", where entity
    /// 5 is named R, give "R" and "x"; a repeated id appears as often as it was passed.
    /// </summary>
    public async Task<List<string>> GetResourceNamesByListIdsAsync(ResourceType type, List<string> sourceIds)
    {
        // User and the other types with no table here throw ArgumentOutOfRangeException.
        IQueryable<IResource<int>> source = type switch
        {
            ResourceType.Directory => _db.Directories,
            ResourceType.Application => _db.Applications,
            ResourceType.Dashboard => _db.Dashboards,
            ResourceType.DataSource => _db.DataSources,
            ResourceType.DataSet => _db.DataSets,
            ResourceType.Theme => _db.Themes,
            ResourceType.Visualization => _db.Visualizations,
            _ => throw new ArgumentOutOfRangeException($"Unexpected ResourceType {type} for {nameof(GetResourceNamesByListIdsAsync)}")
        };

        // Ids are compared as strings in one query, so a non-numeric id matches nothing instead of
        // failing to parse.
        var resources = await source
            .Where(p => sourceIds.Contains(p.Id.ToString()))
            .ToDictionaryAsync(i => i.Id.ToString(), i => i.Name);

        var listResult = new List<string>();
        foreach (var sourceId in sourceIds)
        {
            // On a miss TryGetValue leaves resourceName null and the fallback echoes the id; an
            // entity whose name is null also falls back to its id.
            resources.TryGetValue(sourceId, out var resourceName);
            listResult.Add(resourceName ?? sourceId);
        }

        return listResult;
    }

    #endregion

    #region Models

    /// <summary>
    /// Value holds a stringified id, or the external id for applications; ParentTitle is null where
    /// no parent applies.
    /// </summary>
    public sealed record ResourceViewRecord(string Title, string Value, string ParentTitle);

    /// <summary>
    /// Type holds a lowered type name such as "string" or "boolean".
    /// </summary>
    public sealed record AttributeType(string Attribute, string Type);

    /// <summary>
    /// Identifies a filter: the resource type name that GetResourceAttributesAsync parses and the
    /// attribute key it switches on. Equality and hashing both use the concatenation of the two
    /// strings, so equal Options always hash alike.
    /// </summary>
    public sealed class Option
    {
        public string ResourceType { get; set; }
        public string ResourceAttribute { get; set; }

        /// <summary>
        /// Null properties concatenate as empty strings, so two Options with both properties null
        /// are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is not Option otherObject)
            {
                return false;
            }

            return ResourceType + ResourceAttribute == otherObject.ResourceType + otherObject.ResourceAttribute;
        }

        public override int GetHashCode()
        {
            return (ResourceType + ResourceAttribute).GetHashCode();
        }
    }

    #endregion

    #region For JavaScript Constants

    /// <summary>
    /// Attribute keys shared by GetResourcesAttributes, which advertises them, and
    /// GetResourceAttributesAsync, which switches on them; changing a value changes what callers
    /// must send.
    /// </summary>
    public class ResourceConstants
    {
        public const string USER_GROUP_NAME = "UserGroup.Name";
        public const string USER_GROUP_ID = "UserGroup.Id";
        /// <summary>
        /// Each is a JSON array holding one object whose Attribute is the matching group key above.
        /// </summary>
        public const string USER_GROUP_NAME_FILTER = "[{\"Attribute\": \"UserGroup.Name\"}]";
        public const string USER_GROUP_ID_FILTER = "[{\"Attribute\": \"UserGroup.Id\"}]";
        public const string MODIFIED_BY = "UsersAuditLog.ModifiedBy";
        public const string LICENSE_TYPE = "UserLicenseReference.UserLicense.LicenseType";
        public const string DATASOURCE_TYPE = "DataSourceType";
        public const string CONNECTION_TYPE = "IsDirect";
        public const string RESOURCE_ID = "Resource.Id";
        public const string NAME = "Name";
        public const string ID = "Id";
        public const string OWNER = "Owner";
        public const string OWNER_IS_CURRENT_USER = "OwnerIsCurrentUser ";
        public const string USER_NAME = "UserName";
        public const string USER_EMAIL = "Email";
    }

    #endregion
}
