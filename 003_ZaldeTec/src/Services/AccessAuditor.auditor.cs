/*
 * Builds an access audit that shows which operations each group may perform on resources of one
 * chosen type. One page of groups is loaded by a name filter and turned into subject entries. For
 * each group, an in-memory user is built whose only group is that one. That user is run through
 * the checker for the requested resource type, and the allowed operations are recorded on the
 * group's entry. The resource list in the result is taken from the first subject. Trace log scopes
 * wrap the group query and the filling of access data.
 */
using Microsoft.AspNetCore.Identity;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Services.Access.Checkers.Base;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.DTOs.RulesDTOs;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Services;
using QLicenseCore;

namespace ZaldeTec.Services
{
    public sealed partial class AccessAuditor : IAccessAuditor
    {
        /// <summary>
        /// Returns a successful result holding the paged subjects and their accesses. A resource
        /// type without a case below throws NotImplementedException instead of returning a failed
        /// result.
        /// </summary>
        private async Task<IOperationResult<RulesAuditDto>> QueryRulesInfoAsync(
                                        DTOs.RulesDTOs.ParamsAuditDataCollection auditParams, 
                                        CancellationToken cToken)
        {
            // Declared outside the using block so the loaded page stays available after the trace
            // scope is disposed.
            Core.Query.PagedList<Database.Entities.Group> groupsPaged;

            using (var __ = _traceLogger.DeriveTraceEventsLogScope("Querying groups info"))
            {
                // Ordering by name before paging keeps page boundaries consistent between
                // requests. Only the requested page is loaded, while TotalCount on the result
                // counts all groups that match the filter.
                groupsPaged = await
                    _dbContext.Groups
                        .ApplyFilter(new IdNameFilter
                            { Name = auditParams.SubjectsNameFilter })
                        .OrderBy(x => x.Name)
                        .ToPagedListAsync(auditParams.SubjectsPaging, cToken);
            }

            // Each subject starts with an empty Accesses list, which the loop below fills. Id is
            // stored as a string, so the loop matches it back by string comparison.
            var subjectsList = groupsPaged.Map(g =>
            {
                return new RulesAuditDto.SubjectValue
                {
                    Id = g.Id.ToString(),
                    Name = g.Name,
                    Accesses = new List<RulesAuditDto.AccessValue>()
                };
            });

            using (var __ = _traceLogger.DeriveTraceEventsLogScope("Fill access audit data"))
            {
                foreach (var group in subjectsList.Data)
                {
                    // The emulated user gets a fresh Guid id on each pass. Its UserGroups holds
                    // only the group entity whose string Id equals this subject's Id. The lookup
                    // uses the same page the subject was mapped from.
                    var userEmulated = new Database.Entities.Identity.ZaldeTecUser
                    {
                        Id = Guid.NewGuid().ToString(),
                        UserName = "GroupName: " + group.Name,
                        UserGroups = new List<Database.Entities.Group>() { groupsPaged.Data.Find(g => g.Id.ToString() == group.Id) }
                    };

                    // The fixed values make checks run as a non-admin user with an active Base
                    // license. Admin status therefore plays no part in the audit.
                    // LastModifiedUserLog and ReadAllowedSharedResources are set to null.
                    var scopeUserInfo = new Access.Checkers.Base.ScopeUserInfo.UserInfo()
                    {
                        UserId = userEmulated.Id,
                        IsAdmin = false,
                        HasActiveBaseLicense = true,
                        LicenseType = BILicenseTypes.Base,
                        User = userEmulated,
                        LastModifiedUserLog = null,
                        ReadAllowedSharedResources = null
                    };

                    IEnumerable<Modifiers<RulesAuditDto.ResourceValue>> modByAccessChecker;
                    // The cases differ only in the entity type given to
                    // CreateAccessCheckerForUserGroup, and every one uses an int key. Adding a
                    // ResourceType needs a matching case here, or the default throws.
                    switch (auditParams.ResourceType)
                    {
                        case ResourceType.Directory:
                            {
                                var accessChecker = CreateAccessCheckerForUserGroup<Database.Entities.Directory, int>(scopeUserInfo);
                                modByAccessChecker = await ResourceModifiersForUserGroupsAsync(auditParams.ResourceType, auditParams.ResourcesNameFilter, accessChecker);
                                break;
                            }
                        case ResourceType.Application:
                            {
                                var accessChecker = CreateAccessCheckerForUserGroup<Database.Entities.Application, int>(scopeUserInfo);
                                modByAccessChecker = await ResourceModifiersForUserGroupsAsync(auditParams.ResourceType, auditParams.ResourcesNameFilter, accessChecker);
                                break;
                            }
                        case ResourceType.Model:
                            {
                                var accessChecker = CreateAccessCheckerForUserGroup<Database.Entities.ModelApplication, int>(scopeUserInfo);
                                modByAccessChecker = await ResourceModifiersForUserGroupsAsync(auditParams.ResourceType, auditParams.ResourcesNameFilter, accessChecker);
                                break;
                            }
                        case ResourceType.Dashboard:
                            {
                                var accessChecker = CreateAccessCheckerForUserGroup<Database.Entities.Dashboard, int>(scopeUserInfo);
                                modByAccessChecker = await ResourceModifiersForUserGroupsAsync(auditParams.ResourceType, auditParams.ResourcesNameFilter, accessChecker);
                                break;
                            }
                        case ResourceType.DataSource:
                            {
                                var accessChecker = CreateAccessCheckerForUserGroup<Database.Entities.DataSource, int>(scopeUserInfo);
                                modByAccessChecker = await ResourceModifiersForUserGroupsAsync(auditParams.ResourceType, auditParams.ResourcesNameFilter, accessChecker);
                                break;
                            }
                        case ResourceType.DataSet:
                            {
                                var accessChecker = CreateAccessCheckerForUserGroup<Database.Entities.DataSet, int>(scopeUserInfo);
                                modByAccessChecker = await ResourceModifiersForUserGroupsAsync(auditParams.ResourceType, auditParams.ResourcesNameFilter, accessChecker);
                                break;
                            }
                        case ResourceType.Theme:
                            {
                                var accessChecker = CreateAccessCheckerForUserGroup<Database.Entities.Theme, int>(scopeUserInfo);
                                modByAccessChecker = await ResourceModifiersForUserGroupsAsync(auditParams.ResourceType, auditParams.ResourcesNameFilter, accessChecker);
                                break;
                            }
                        case ResourceType.Visualization:
                            {
                                var accessChecker = CreateAccessCheckerForUserGroup<Database.Entities.Visualization, int>(scopeUserInfo);
                                modByAccessChecker = await ResourceModifiersForUserGroupsAsync(auditParams.ResourceType, auditParams.ResourcesNameFilter, accessChecker);
                                break;
                            }
                        default:
                            throw new NotImplementedException();
                    }

                    // Each modifier's entity becomes the audited resource, paired with the
                    // operations its modifiers allow for this group.
                    group.Accesses.AddRange(modByAccessChecker.Select(m => new RulesAuditDto.AccessValue 
                    {
                        Resource = m.Entity,
                        AllowOperations = m.GetAllowedOperations()
                    }));
                }
            }

            // The resource column is copied from the first subject's accesses, so the resources
            // shown follow what the checker returned for that group. For example, a page of 3
            // groups where the first group got 5 resources yields 5 resources. With an empty page
            // the list stays empty.
            var resourcesEnumerable = new List<RulesAuditDto.ResourceValue>();
            if (subjectsList.Data.Count != 0)
                resourcesEnumerable = subjectsList.Data[0].Accesses.Select(a => a.Resource).ToList();

            // Subjects.TotalCount comes from the group query, so it can exceed the number of
            // entries on the page. Resources.TotalCount is just the size of the list built above,
            // so resources are not paged.
            return OperationResult.Success(new RulesAuditDto
            {
                Subjects = new Core.Query.PagedList<RulesAuditDto.SubjectValue>
                {
                    TotalCount = groupsPaged.TotalCount,
                    Data = subjectsList.Data
                },
                Resources = new Core.Query.PagedList<RulesAuditDto.ResourceValue>
                {
                    TotalCount = resourcesEnumerable.Count(),
                    Data = resourcesEnumerable
                }
            });
        }
    }
}
