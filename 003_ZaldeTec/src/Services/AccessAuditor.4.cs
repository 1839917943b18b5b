/*
 * Builds a paged access-audit grid: a page of users filtered by name, a page of resources of the
 * requested type, and for each user the operations allowed on each resource. Users are queried
 * first and their user info is warmed up. One access checker is made per user, then the resource
 * page is loaded. Each checker's modifiers for that resource page fill the user's access list. The
 * resource column list is taken from the first user's accesses.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.DTOs.RulesDTOs;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.Users;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
namespace ZaldeTec.Services
{
    public sealed partial class AccessAuditor : IAccessAuditor
    {
        public async Task<IOperationResult<RulesAuditDto>> GetAccessesPagedAsync(ParamsAuditDataCollection auditParams, CancellationToken cToken)
        {
            PagedList<RulesAuditDto.SubjectValue> subjects;

            using (_traceLogger.DeriveTraceEventsLogScope("Querying users paged list"))
            {
                using var activity = Traces.ZaldeTec.StartActivity("get users");
                var users = _dbContext.Users.ApplyFilter(new IdNameFilter { Name = auditParams.SubjectsNameFilter });

                // Sorting before paging means each page is cut from a fixed order by normalized
                // user name.
                users = users.OrderBy(x => x.NormalizedUserName);

                // Accesses starts empty and is filled later by the audit loop through AddRange.
                subjects = await users.Select(u => new RulesAuditDto.SubjectValue
                {
                    Id = u.Id!,
                    Name = u.UserName!,
                    Accesses = new List<RulesAuditDto.AccessValue>()
                })
                .ToPagedListAsync(auditParams.SubjectsPaging, cToken);
            }

            using (_traceLogger.DeriveTraceEventsLogScope("UserInfo cache warm up"))
            {
                // The warm-up runs before any checker is built or used below.
                await _currentScopeUserInfo.WarmUpUserInfosAsync(subjects.Data.Select(s => s.Id));
            }

            // The checkers array is index-aligned with subjects.Data, and the fill loop pairs them
            // by the same index.
            var checkers = subjects.Data.Select(s => _accessCheckerFacade.WithUser(s.Id)).ToArray();

            PagedList<IResource<int>> resources;
            using (_traceLogger.DeriveTraceEventsLogScope("Querying resources paged list"))
            {
                // Resources use the horizontal page number and size, separate from the users'
                // SubjectsPaging.
                resources = await GetResources(auditParams.ResourceType)
                    .ApplyFilter(new IdNameFilter { Name = auditParams.ResourcesNameFilter })
                    .ToPagedListAsync(new GenericQueryPaging { PageNumber = auditParams.HorizonalPageNumber, PageSize = auditParams.HorizonalPageSize }, cToken);
            }

            using (_traceLogger.DeriveTraceEventsLogScope("Fill access audit data"))
            {
                // One awaited GetModifiersAsync call runs per user, in sequence, over the same
                // resource page; 20 users mean 20 calls.
                for (int index = 0; index < subjects.Data.Count; index++)
                {
                    var s = subjects.Data[index];
                    var checker = checkers[index];

                    var accesses = await GetModifiersAsync(auditParams.ResourceType, checker, resources.Data, cToken);
                    s.Accesses.AddRange(accesses.Select(m => new RulesAuditDto.AccessValue
                    {
                        Resource = m.Entity,
                        AllowOperations = m.GetAllowedOperations()
                    }));
                }
            }

            var resultResourcesList = new List<RulesAuditDto.ResourceValue>();

            // With no users the resource list stays empty, though Resources.TotalCount still
            // reports the resource query's count, e.g. 0 users and 50 resources give empty Data
            // with TotalCount 50.
            if (subjects.Data.Count > 0)
            {
                resultResourcesList = subjects.Data[0].Accesses.Select(a => a.Resource).ToList();
            }

            var result = OperationResult.Success(new RulesAuditDto
            {
                Subjects = new PagedList<RulesAuditDto.SubjectValue>
                {
                    TotalCount = subjects.TotalCount,
                    Data = subjects.Data
                },
                Resources = new PagedList<RulesAuditDto.ResourceValue>
                {
                    TotalCount = resources.TotalCount,
                    Data = resultResourcesList
                }
            });

            return result;
        }
    }

}
