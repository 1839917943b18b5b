/*
 * Part of the access auditor: it builds per-user access checkers, converts modifier sets of
 * resource entities into audit resource values, and supplies one Id/Name filter that works against
 * users, integer-keyed resources and groups.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Interfaces;
using SubjectValue = ZaldeTec.DTOs.RulesDTOs.RulesAuditDto.SubjectValue;
using ResourceValue = ZaldeTec.DTOs.RulesDTOs.RulesAuditDto.ResourceValue;

namespace ZaldeTec.Services
{

    public sealed partial class AccessAuditor : IAccessAuditor
    {
        /// <summary>
        /// The checker is scoped to the audited subject by passing only its Id to WithUser.
        /// </summary>
        private IAccessCheckerFacade CreateUserChecker(SubjectValue s) => _accessCheckerFacade.WithUser(s.Id);
        	/// <summary>
        	/// Each value in the modifier set goes through CreateResourceValue, giving the same
        	/// modifiers over ResourceValue.
        	/// </summary>
        	private Modifiers<ResourceValue> CreateAccessToValue<T, TId>(Modifiers<T> m) where T : class, IEntity<TId>, IResource<int> =>	m.Map(CreateResourceValue);



        /// <summary>
        /// One filter instance can query three entity kinds, because each interface implementation
        /// binds the same two filters to that kind's own properties.
        /// </summary>
        private sealed class IdNameFilter : IQueryFilter<IResource<int>>, IQueryFilter<ZaldeTecUser>, IQueryFilter<Group>
        {
            public StringFilter Id { get; set; }
            public StringFilter Name { get; set; }

            IEnumerable<Expression<Func<ZaldeTecUser, bool>>> IQueryFilter<ZaldeTecUser>.GetFilters() =>  this.Bind<ZaldeTecUser>(bindings => {
                // For users, Name is matched against the normalized user name and Id against the
                // Id as it stands.
                bindings.Add(Name, x => x.NormalizedUserName);
                bindings.Add(Id, x => x.Id);
            });

            IEnumerable<Expression<Func<IResource<int>, bool>>> IQueryFilter<IResource<int>>.GetFilters() =>  this.Bind<IResource<int>>(bindings => {
                bindings.Add(Name, x => x.Name);
                // Numeric Ids are turned into strings so the same StringFilter can match them.
                bindings.Add(Id, x => x.Id.ToString());
            });
            
            IEnumerable<Expression<Func<Group, bool>>> IQueryFilter<Group>.GetFilters() =>  this.Bind<Group>(bindings => {
                bindings.Add(Name, x => x.Name);
                bindings.Add(Id, x => x.Id.ToString());
            });
        }
    }
}
