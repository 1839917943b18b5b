/*
 * Builds the list of selectable values for one attribute of one resource kind, each as a
 * ResourceAttribute title/value pair. The option's ResourceType string is parsed
 * case-insensitively, and the ResourceAttribute string then picks a query against _db or a call to
 * _usersService. Owner lists are resolved by calling GetUserResourceAttributeAsync for each owner
 * id at once. Every path returns a success result sorted by title, and any exception is turned
 * into an error result.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core;
using ZaldeTec.Core.Operations;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.Entities;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services.Interfaces;
using System.Linq.Expressions;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.SerializationTypes;

namespace ZaldeTec.Services;

public partial class ResourceService : IResourceService
{
    /// <summary>
    /// Gives an empty success whenever the type or the attribute name is not recognised, so callers
    /// get no error for unknown combinations.
    /// </summary>
    public async ValueTask<IOperationResult<IEnumerable<ResourceAttribute>>> GetResourceAttributesAsync(GetResourceAttributesOption option, CancellationToken cToken = default)
    {
        try
        {
            // Starts empty so a parsed ResourceType with no branch below, such as one that falls
            // to the inner default, still returns an empty success.
            IEnumerable<ResourceAttribute> rAttrs = Array.Empty<ResourceAttribute>();
            switch (option)
            {
                // Case order matters: once ResourceType parses, the IsDirect and DataSourceType
                // cases below are never reached, even if the attribute matches them. For example,
                // "dashboard" parses to ResourceType.Dashboard, while a null or unknown type falls
                // through to the attribute-only cases.
                case { ResourceType: string rTypeStr } when Enum.TryParse<ResourceType>(rTypeStr, true, out var rType):
                    switch (rType)
                    {
                        case ResourceType.Directory:
                            // Only shared directories are listed. The query is not run here; each
                            // attribute branch below adds its own projection.
                            var dirs = _db.Directories.Where(x => x.DirectoryType == DirectoryType.Shared);
                            // "Name" uses the name as both title and value and does not
                            // deduplicate, so repeated names appear once per row. "Resource.Id"
                            // removes duplicates by Value in memory after loading. "Owner" loads
                            // the distinct non-null owner ids, then resolves each through
                            // GetUserResourceAttributeAsync at the same time via Task.WhenAll.
                            rAttrs = option.ResourceAttribute switch
                            {
                                "Name" => await dirs.Select(x => new ResourceAttribute(x.Name, x.Name)).ToArrayAsync(cToken),
                                "Resource.Id" => (await dirs.Select(x => new ResourceAttribute(x.Name, x.Id.ToString(), x.Id.ToString())).ToArrayAsync(cToken)).DistinctBy(ra => ra.Value).ToArray(),
                                "Owner" => await Task.WhenAll((await dirs.Select(x => x.OwnerId).Distinct().Where(x => x != null).ToListAsync(cToken)).Where(x => x != null).ToArray().OrderBy(x => x).Select(ownerId => GetUserResourceAttributeAsync(ownerId!, cToken))),
                                _ => Array.Empty<ResourceAttribute>()
                            };
                            break;
                        // Application and Model share one query over _db.Applications. Rows are
                        // kept when the parent directory is shared.
                        case ResourceType.Application:
                        case ResourceType.Model:
                            var apps = _db.Applications.Include(app => app.Directory).Where(x => x.Directory.DirectoryType == DirectoryType.Shared);
                            rAttrs = option.ResourceAttribute switch
                            {
                                "Name" => await apps.Select(x => new ResourceAttribute(x.Name, x.Name, parentDirectoryName: x.Directory.Name)).ToArrayAsync(cToken),
                                "Resource.Id" => (await apps
                                    .Select(x => new ResourceAttribute(x.Name, x.Id.ToString(), x.ExternalId.ToString(), _localizer["ParentDirectory", x.Directory.Name])).ToArrayAsync(cToken)).DistinctBy(ra => ra.Value).ToArray(),
                                "Owner" => await Task.WhenAll((await apps.Select(x => x.OwnerId).Distinct().Where(x => x != null).ToListAsync(cToken)).Where(x => x != null).ToArray().OrderBy(x => x).Select(ownerId => GetUserResourceAttributeAsync(ownerId!, cToken))),
                                _ => Array.Empty<ResourceAttribute>()
                            };
                            break;
                        case ResourceType.Dashboard:
                            // Dashboards are kept only when their application's directory is
                            // shared. The localized "ParentDirectoryApplication" text is formatted
                            // with the directory name and then the application name.
                            var dashboards = _db.Dashboards.Include(x => x.Application).Include(x => x.Application.Directory).Where(x => x.Application.Directory.DirectoryType == DirectoryType.Shared);
                            rAttrs = option.ResourceAttribute switch
                            {
                                "Name" => await dashboards.Select(x => new ResourceAttribute(x.Name, x.Name, null, _localizer["ParentDirectoryApplication", x.Application.Directory.Name, x.Application.Name])).ToArrayAsync(cToken),
                                "Resource.Id" => (await dashboards.Select(x => new ResourceAttribute(x.Name, x.Id.ToString(), x.Id.ToString(), _localizer["ParentDirectoryApplication", x.Application.Directory.Name, x.Application.Name])).ToArrayAsync(cToken)).DistinctBy(ra => ra.Value).ToArray(),
                                "Owner" => await Task.WhenAll(((await dashboards.Select(x => x.OwnerId).Distinct().Where(x => x != null).ToListAsync(cToken)).Where(x => x != null).ToArray() ?? []).OrderBy(x => x).Select(ownerId => GetUserResourceAttributeAsync(ownerId!, cToken))),
                                _ => Array.Empty<ResourceAttribute>(),
                            };
                            break;
                        // Visualizations and data sources below are listed without any
                        // shared-directory filter.
                        case ResourceType.Visualization:
                            rAttrs = option.ResourceAttribute switch
                            {
                                "Name" => await _db.Visualizations.Select(x => new ResourceAttribute(x.Name, x.Name)).ToArrayAsync(cToken),
                                "Resource.Id" => (await _db.Visualizations.Select(x => new ResourceAttribute(x.Name, x.Id.ToString(), x.Id.ToString())).ToArrayAsync(cToken)).DistinctBy(ra => ra.Value).ToArray(),
                                "Owner" => await Task.WhenAll((await _db.Visualizations.Select(x => x.OwnerId).Distinct().Where(x => x != null).ToListAsync(cToken)).Where(x => x != null).ToArray().OrderBy(x => x).Select(ownerId => GetUserResourceAttributeAsync(ownerId!, cToken))),
                                _ => Array.Empty<ResourceAttribute>(),
                            };
                            break;
                        case ResourceType.DataSource:
                            rAttrs = option.ResourceAttribute switch
                            {
                                "Name" => await _db.DataSources.Select(x => new ResourceAttribute(x.Name, x.Name)).ToArrayAsync(cToken),
                                "Resource.Id" => (await _db.DataSources.Select(x => new ResourceAttribute(x.Name, x.Id.ToString(), x.Id.ToString())).ToArrayAsync(cToken)).DistinctBy(ra => ra.Value).ToArray(),
                                "Owner" => await Task.WhenAll((await _db.DataSources.Select(x => x.OwnerId).Distinct().Where(x => x != null).ToListAsync(cToken)).Where(x => x != null).ToArray().OrderBy(x => x).Select(ownerId => GetUserResourceAttributeAsync(ownerId!, cToken))),
                                _ => Array.Empty<ResourceAttribute>(),
                            };
                            break;
                        // Name and Resource.Id leave out temporary data sets, but the Owner branch
                        // collects owner ids from every data set.
                        case ResourceType.DataSet:
                            rAttrs = option.ResourceAttribute switch
                            {
                                "Name" => await _db.DataSets.Include(x => x.DataSource).Where(x => x.Type != EtlTableType.Temporary).Select(x => new ResourceAttribute(x.Name, x.Name, null, _localizer["ParentDataSource", x.DataSource.Name])).ToArrayAsync(cToken),
                                "Resource.Id" => (await _db.DataSets.Include(x => x.DataSource).Where(x => x.Type != EtlTableType.Temporary).Select(x => new ResourceAttribute(x.Name, x.Id.ToString(), x.Id.ToString(), _localizer["ParentDataSource", x.DataSource.Name])).ToArrayAsync(cToken)).DistinctBy(ra => ra.Value).ToArray(),
                                "Owner" => await Task.WhenAll((await _db.DataSets.Select(x => x.OwnerId).Distinct().Where(x => x != null).ToListAsync(cToken)).Where(x => x != null).ToArray().OrderBy(x => x).Select(ownerId => GetUserResourceAttributeAsync(ownerId!, cToken))),
                                _ => Array.Empty<ResourceAttribute>(),
                            };
                            break;
                        // Themes pass string.Empty as the fourth argument.
                        case ResourceType.Theme:
                            rAttrs = option.ResourceAttribute switch
                            {
                                "Name" => await _db.Themes.Select(x => new ResourceAttribute(x.Name, x.Name, null, string.Empty)).ToArrayAsync(cToken),
                                "Resource.Id" => (await _db.Themes.Select(x => new ResourceAttribute(x.Name, x.Id.ToString(), x.Id.ToString(), string.Empty)).ToArrayAsync(cToken)).DistinctBy(ra => ra.Value).ToArray(),
                                "Owner" => await Task.WhenAll((await _db.Themes.Select(x => x.OwnerId).Distinct().Where(x => x != null).ToListAsync(cToken)).Where(x => x != null).ToArray().OrderBy(x => x).Select(ownerId => GetUserResourceAttributeAsync(ownerId!, cToken))),
                                _ => Array.Empty<ResourceAttribute>(),
                            };
                            break;
                        case ResourceType.User:
                            // The id-to-name dictionary is fetched for every User attribute,
                            // including those below that do not read it.
                            var userNamesDict = await _usersService.GetUserNamesByIdsDictionary(cToken);
                            switch (option.ResourceAttribute)
                            {
                                case "Id":
                                    rAttrs = (await _usersService.Select(option.ResourceAttribute, cToken)).Distinct().Select(x => new ResourceAttribute(x, x)).ToArray();
                                    break;
                                case "Email":
                                    // Null emails are dropped before Distinct, which lets the
                                    // null-forgiving x! hold.
                                    rAttrs = (await _usersService.Select(option.ResourceAttribute, cToken)).Where(x => x != null).Distinct().Select(x => new ResourceAttribute(x!, x!)).ToArray();
                                    break;
                                case "UserName":
                                    // Dictionary values are taken as they are, so two users with
                                    // the same name give two equal entries.
                                    rAttrs = userNamesDict.Select(x => x.Value).Select(x => new ResourceAttribute(x, x)).ToArray();
                                    break;
                                case "UsersAuditLog.ModifiedBy":
                                    // Lists the same user names as the UserName case.
                                    rAttrs = userNamesDict.Select(x => x.Value).Select(x => new ResourceAttribute(x, x)).ToArray();
                                    break;
                                case "UserLicenseReference.UserLicense.LicenseType":
                                    // Fixed pair of entries. The title is the LicenseTypes enum
                                    // name and the value is the localized label, for example title
                                    // "Analyst" with value from _localizer["Base"].
                                    rAttrs = [
                                        new(LicenseTypes.Analyst.ToString(), _localizer["Base"]),
                                        new(LicenseTypes.Professional.ToString(), _localizer["Pro"])
                                        ];
                                    break;
                                case "UserGroup.Name":
                                    // The name ordering here is replaced by the final sort by
                                    // Title.
                                    rAttrs = await _db.Groups
                                        .OrderBy(o => o.Name)
                                        .Select(x => x.Name)
                                        .Distinct()
                                        .Select(groupName => new ResourceAttribute(groupName, groupName)).ToArrayAsync(cToken);
                                    break;
                                case "UserGroup.Id":
                                    rAttrs = await GetGroupIdResourceAttributesAsync(cToken);
                                    break;
                                default:
                                    rAttrs = [];
                                    break;
                            }
                            break;
                        default:
                            break;
                    }

                    break;
                // Reached only when ResourceType is missing or fails to parse. It yields two fixed
                // choices whose values are the strings "true" and "false".
                case { ResourceAttribute: var ra } when ra == "IsDirect":
                    rAttrs =
                        [new(_localizer["directConnection"], "true"),
                        new(_localizer["loadDwhConnection"], "false")];
                    break;
                case { ResourceAttribute: var ra } when ra == "DataSourceType":
                    // The value is the enum member name of each data source type and the title is
                    // its Title. This Select is left lazy and is only enumerated when the result
                    // is read.
                    rAttrs = DataHandlerHelper.GetDataSourceTypes().Select(x => new ResourceAttribute(x.Title, Enum.GetName(x.Type)!));
                    break;
                default:
                    // Neither the type nor the attribute matched, so an empty result is returned
                    // directly without the sort below.
                    return OperationResult.Success(Array.Empty<ResourceAttribute>().AsEnumerable());
            }

            // Every branch ends in this sort by Title, so any ordering applied inside a branch,
            // such as owners ordered by id, does not survive. Entries with equal titles keep their
            // branch order because OrderBy is stable.
            return OperationResult.Success(rAttrs.OrderBy(x => x.Title).AsEnumerable());
        }
        catch (Exception ex)
        {
            // Any exception is returned as an error result rather than thrown, including
            // cancellation through cToken.
            return OperationResult.Error<ResourceAttribute[]>(ex);
        }
    }
}
