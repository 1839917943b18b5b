/*
 * Serves as the shared base for per-resource access checkers. Each checker builds a tree of
 * FilterNode predicates over entities of type T, and the tree decides who may perform a given
 * AllowOperationType. A derived class supplies its ResourceType and licence table and implements
 * GetFilterAsync. It builds nodes with the static Leaf and Or helpers, labelled either with
 * message text or with the SecurityRule and operation that produced them. Custom rules are fetched
 * for one operation and this resource type and turned into entity predicates by
 * CreateFiltersFromCustomRules, while default rules come back unscoped and each derived class
 * interprets them.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Interfaces;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Access.Checkers.Base.FilterNodes;
using ZaldeTec.Services.Access.Checkers.Base.ScopeUserInfo;
using ZaldeTec.Infrastructure.Helpers.FilterHandlers;
using ZaldeTec.Resources;
using QLicenseCore;

namespace ZaldeTec.Services.Access.Checkers.Base
{
    public abstract class AccessCheckerBase<T, TId> : IAccessChecker<T, TId>
        where T : class, IEntity<TId>
    {
        protected readonly ICachedCurrentScopeUserInfo CurrentScopeUserInfo;
        private readonly IAccessCheckerRulesGetter _rulesGetter;
        protected readonly ResourceQueryFilterFactory ResourceQueryFilterFactory;

        protected ITraceEventsLogger<TraceEventsLog> TraceLogger;

        protected abstract ResourceType ResourceType { get; }

        /// <summary>
        /// Maps each licence type to the operations it permits on this resource; derived classes
        /// index specific keys of it directly, so any key they read must be present.
        /// </summary>
        protected abstract Dictionary<BILicenseTypes, HashSet<AllowOperationType>> AllowedOperations { get; }

        public AccessCheckerBase(
            ICachedCurrentScopeUserInfo currentScopeUserInfo,
            IAccessCheckerRulesGetter rulesGetter,
            ResourceQueryFilterFactory resourceQueryFilterFactory,
            ITraceEventsLogger<TraceEventsLog> traceLogger)
        {
            CurrentScopeUserInfo = currentScopeUserInfo;
            _rulesGetter = rulesGetter;
            ResourceQueryFilterFactory = resourceQueryFilterFactory;
            TraceLogger = traceLogger;
        }

        public abstract Task<FilterNode<T>> GetFilterAsync(AllowOperationType accessOperation);

        public static FilterNode<T> Leaf(string text, Expression<Func<T, bool>> expression)
        {
            return new LeafFilterNode<T>(text, expression);
        }

        /// <summary>
        /// Ties the node to the rule and operation that granted it, rather than to plain message
        /// text.
        /// </summary>
        public static FilterNode<T> Leaf(SecurityRule rule, AllowOperationType operationType, Expression<Func<T, bool>> expression)
        {
            return new LeafFilterNode<T>(rule, operationType, expression);
        }

        public static FilterNode<T> Or(SecurityRule rule, AllowOperationType operationType, params FilterNode<T>[] children)
        {
            return new OrFilterNode<T>(rule, operationType, children);
        }

        public static FilterNode<T> Or(string text, params FilterNode<T>[] children)
        {
            return new OrFilterNode<T>(text, children);
        }

        /// <summary>
        /// For Create, each enabled rule yields an always-true leaf and its ResourceFilter is never
        /// evaluated, so any one such rule is enough to allow creation; for other operations the
        /// rule's ResourceFilter becomes the leaf's entity predicate. An empty rule sequence gives
        /// an empty list.
        /// </summary>
        protected List<FilterNode<T>> CreateFiltersFromCustomRules(IEnumerable<SecurityRule> securityRules, AllowOperationType accessOperation, string userId)
        {
            var rulesFilters = new List<FilterNode<T>>();

            if (accessOperation == AllowOperationType.Create)
            {
                foreach (var rule in securityRules)
                {
                    rulesFilters.Add(Leaf(rule, accessOperation, x => true));
                }
            }
            else
            {
                foreach (var rule in securityRules)
                {
                    // Single() throws InvalidOperationException unless the created filter yields
                    // exactly one expression; the current user id is passed in through the
                    // FilterContext.
                    var predicate = ResourceQueryFilterFactory.CreateFilter<T>(rule.ResourceFilter, new FilterContext(userId)).GetFilters().Single();

                    rulesFilters.Add(Leaf(rule, accessOperation, predicate));
                }
            }

            return rulesFilters;
        }

        protected Task<IEnumerable<SecurityRule>> GetEnabledCustomRulesAsync(AllowOperationType accessOperation)
        {
            return _rulesGetter.GetEnabledCustomRulesAsync(accessOperation, ResourceType);
        }

        /// <summary>
        /// Unlike custom rules these are not narrowed by operation or resource type, so each
        /// derived checker decides which default rule types apply to it.
        /// </summary>
        protected Task<IEnumerable<SecurityRule>> GetEnabledDefaultRulesAsync()
        {
            return _rulesGetter.GetEnabledDefaultRulesAsync();
        }

        /// <summary>
        /// Passes if any licence's set contains the operation, whatever licence the current user
        /// holds; the user's own licence is tested later by the derived GetFilterAsync.
        /// </summary>
        protected bool IsAllowedOperation(AllowOperationType operation)
        {
            // Only the BIPro set is consulted, so it must hold every supported operation. A table
            // without a BIPro key throws KeyNotFoundException.
            // The full set is keyed under another licence name in each checker (Pro, PIXBIPRORENEWER, BIPro);
            // the other sets are subsets of it, so the union is that full set.
            return AllowedOperations.Values.Any(set => set.Contains(operation));
        }
    }
}
