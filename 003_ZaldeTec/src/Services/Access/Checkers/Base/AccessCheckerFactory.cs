/*
 * Builds the access checker for one entity type and user. It picks a concrete checker class by the
 * entity type's simple name and wires in the directory and application checkers that class depends
 * on. CreateForUser returns an anonymous checker for shared-link users. For other users it builds
 * a rules getter from the user info, filter factory and rule cache service, and wraps the checker
 * in tracing and then caching. CreateForUserWithConstRules takes rule getters from the caller,
 * lets nested checkers use a separate getter, and adds only tracing. Both methods throw
 * ArgumentException when no checker fits T and TId.
 */
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Services.Access.Checkers.Base
{
    public class AccessCheckerFactory : IAccessCheckerFactory
    {
        /// <summary>
        /// Shared by every checker this factory builds; each created checker receives these same
        /// instances.
        /// </summary>
        private readonly ResourceQueryFilterFactory _resourceQueryFilterFactory;
        private readonly ISecurityRuleCacheService _securityRuleCacheService;
        private readonly ITraceEventsLogger<TraceEventsLog> _traceLogger;

        public AccessCheckerFactory(
            ResourceQueryFilterFactory resourceQueryFilterFactory, 
            ISecurityRuleCacheService securityRuleCacheService,
            ITraceEventsLogger<TraceEventsLog> traceLogger)
        {
            _resourceQueryFilterFactory = resourceQueryFilterFactory;
            _securityRuleCacheService = securityRuleCacheService;
            _traceLogger = traceLogger;
        }
        /// <summary>
        /// Создает конкретную реализация типизированного чекера если он доступен из IAccessChecker<T, TId>
        /// </summary>
        /// <exception cref="ArgumentException"></exception>
        public IAccessChecker<T, TId> CreateForUser<T, TId>(ICachedCurrentScopeUserInfo currentScopeUserInfo)
            where T : IEntity<TId>
        {
            // Covers only building the checker; the scope is disposed when the method returns,
            // before any filter is computed through the returned checker.
            using var _ = _traceLogger.DeriveTraceEventsLogScope("AccessCheckerFactory.CreateForUser");
            IAccessChecker<T, TId>? result = null;

            // Shared-link users get an anonymous checker that needs only the user info; no rules
            // getter is built, and the result is wrapped in tracing but not in the caching
            // decorator.
            if (currentScopeUserInfo.IsSharedLinkUser)
            {
                result = new AnonymousAccessChecker<T, TId>(currentScopeUserInfo);
                result = new TraceAccessCheckerDecorator<T, TId>(result);
                return result;
            }

            // Заполняем сетку чекеров
            //получить правила доступа и сократить их по чекеру, чтобы вложенным уровням доступов достались только нужные
            var rulesGetter = new AccessCheckerRulesGetter(currentScopeUserInfo, _resourceQueryFilterFactory, _securityRuleCacheService);

            // Type.Name is the simple name without its namespace, so any entity class with one of
            // these names selects that branch; a type with no matching case leaves result null.
            switch (typeof(T).Name)
            {
                // The as cast gives null instead of throwing when the concrete checker does not
                // implement IAccessChecker for the requested T and TId, so a mismatched id type
                // also ends in the ArgumentException below.
                case "Theme": result = new ThemeAccessChecker(currentScopeUserInfo, rulesGetter, _resourceQueryFilterFactory, _traceLogger) as IAccessChecker<T, TId>; break;
                case "Directory": result = new DirectoryAccessChecker(currentScopeUserInfo, rulesGetter, _resourceQueryFilterFactory, _traceLogger) as IAccessChecker<T, TId>; break;
                case "Dashboard":
                    {
                        // One directory checker instance is shared: the application checker
                        // receives it, and the dashboard checker gets it again directly; all three
                        // use the same rulesGetter.
                        var directoryAccessChecker = new DirectoryAccessChecker(currentScopeUserInfo, rulesGetter, _resourceQueryFilterFactory, _traceLogger);
                        var applicationAccessChecker = new ApplicationAccessChecker(currentScopeUserInfo, rulesGetter, _resourceQueryFilterFactory, directoryAccessChecker, _traceLogger);
                        result = new DashboardAccessChecker(currentScopeUserInfo, rulesGetter, _resourceQueryFilterFactory, applicationAccessChecker, directoryAccessChecker, _traceLogger) as IAccessChecker<T, TId>;
                        break;
                    }
                case "Visualization": result = new VizualizationAccessChecker(currentScopeUserInfo, rulesGetter, _resourceQueryFilterFactory, _traceLogger) as IAccessChecker<T, TId>; break;
                case "DataSource": result = new DataSourceAccessChecker(currentScopeUserInfo, rulesGetter, _resourceQueryFilterFactory, _traceLogger) as IAccessChecker<T, TId>; break;
                case "DataSet":
                    {
                        // The chain runs from directory to application to data set; the data set
                        // checker receives only the application checker, not the directory
                        // checker.
                        var directoryAccessChecker = new DirectoryAccessChecker(currentScopeUserInfo, rulesGetter, _resourceQueryFilterFactory, _traceLogger);
                        var applicationAccessChecker = new ApplicationAccessChecker(currentScopeUserInfo, rulesGetter, _resourceQueryFilterFactory, directoryAccessChecker, _traceLogger);
                        result = new DataSetAccessChecker(currentScopeUserInfo, rulesGetter, _resourceQueryFilterFactory, applicationAccessChecker, _traceLogger) as IAccessChecker<T, TId>;
                        break;
                    }
                case "Application":
                    {
                        var directoryAccessChecker = new DirectoryAccessChecker(currentScopeUserInfo, rulesGetter, _resourceQueryFilterFactory, _traceLogger);
                        result = new ApplicationAccessChecker(currentScopeUserInfo, rulesGetter, _resourceQueryFilterFactory, directoryAccessChecker, _traceLogger) as IAccessChecker<T, TId>;
                        break;
                    }
                case "ModelApplication":
                    {
                        // The case label ModelApplication differs from the checker class name, and
                        // the label is what must match the entity type's name.
                        var directoryAccessChecker = new DirectoryAccessChecker(currentScopeUserInfo, rulesGetter, _resourceQueryFilterFactory, _traceLogger);
                        result = new ModelAccessChecker(currentScopeUserInfo, rulesGetter, _resourceQueryFilterFactory, directoryAccessChecker, _traceLogger) as IAccessChecker<T, TId>;
                        break;
                    }
            }

            if (result is null)
            {
                // The message uses the interface's Name, which for a constructed generic type is
                // the definition name with its arity suffix, so it does not show T or TId.
                throw new ArgumentException($"Не удалось создать реализацию {typeof(IAccessChecker<T,TId>).Name}.");
            }

            // Tracing is inner and caching outer, so the cache service receives a delegate that
            // calls the traced checker, and the trace activity starts only when that delegate is
            // invoked.
            result = new TraceAccessCheckerDecorator<T, TId>(result);
            result = new CacheAccessCheckerDecorator<T, TId>(result, _securityRuleCacheService, currentScopeUserInfo);
            return result;
        }

        /// <summary>
        /// Uses the same type-to-checker mapping as CreateForUser, but the rules come from the
        /// caller, there is no shared-link branch, and the result is not cache-wrapped, so every
        /// GetFilterAsync call reaches the checker.
        /// </summary>
        public IAccessChecker<T, TId> CreateForUserWithConstRules<T, TId>(ICachedCurrentScopeUserInfo currentScopeUserInfo, IAccessCheckerRulesGetter rulesGetter, IAccessCheckerRulesGetter? innerRuleGetter = null)
            where T : IEntity<TId>
        {
            // Rejected up front because every branch passes rulesGetter to the outer checker.
            if (rulesGetter is null)
            {
                throw new ArgumentNullException("rulesGetter is null");
            }
            // Without a separate inner getter, nested checkers are evaluated with the same rules
            // as the outer one.
            if (innerRuleGetter is null)
            {
                innerRuleGetter = rulesGetter;
            }

            IAccessChecker<T, TId>? result = null;
            // Theme, Directory, Visualization and DataSource have no nested checkers, so
            // innerRuleGetter has no effect for them.
            switch (typeof(T).Name)            {
                case "Theme": result = new ThemeAccessChecker(currentScopeUserInfo, rulesGetter, _resourceQueryFilterFactory, _traceLogger) as IAccessChecker<T, TId>; break;
                case "Directory": result = new DirectoryAccessChecker(currentScopeUserInfo, rulesGetter, _resourceQueryFilterFactory, _traceLogger) as IAccessChecker<T, TId>; break;
                case "Dashboard":
                    {
                        // The nested directory and application checkers take innerRuleGetter while
                        // the dashboard itself takes rulesGetter, so the outer entity and its
                        // dependencies can be evaluated against different rule sets.
                        var directoryAccessChecker = new DirectoryAccessChecker(currentScopeUserInfo, innerRuleGetter, _resourceQueryFilterFactory, _traceLogger);
                        var applicationAccessChecker = new ApplicationAccessChecker(currentScopeUserInfo, innerRuleGetter, _resourceQueryFilterFactory, directoryAccessChecker, _traceLogger);
                        result = new DashboardAccessChecker(currentScopeUserInfo, rulesGetter, _resourceQueryFilterFactory, applicationAccessChecker, directoryAccessChecker, _traceLogger) as IAccessChecker<T, TId>;
                        break;
                    }
                case "Visualization": result = new VizualizationAccessChecker(currentScopeUserInfo, rulesGetter, _resourceQueryFilterFactory, _traceLogger) as IAccessChecker<T, TId>; break;
                case "DataSource": result = new DataSourceAccessChecker(currentScopeUserInfo, rulesGetter, _resourceQueryFilterFactory, _traceLogger) as IAccessChecker<T, TId>; break;
                case "DataSet":
                    {
                        var directoryAccessChecker = new DirectoryAccessChecker(currentScopeUserInfo, innerRuleGetter, _resourceQueryFilterFactory, _traceLogger);
                        var applicationAccessChecker = new ApplicationAccessChecker(currentScopeUserInfo, innerRuleGetter, _resourceQueryFilterFactory, directoryAccessChecker, _traceLogger);
                        // Only the data set checker uses rulesGetter; its application checker and
                        // that checker's directory checker both use innerRuleGetter.
                        result = new DataSetAccessChecker(currentScopeUserInfo, rulesGetter, _resourceQueryFilterFactory, applicationAccessChecker, _traceLogger) as IAccessChecker<T, TId>;
                        break;
                    }
                case "Application":
                    {
                        // The application checker itself uses rulesGetter; only its directory
                        // checker uses innerRuleGetter.
                        var directoryAccessChecker = new DirectoryAccessChecker(currentScopeUserInfo, innerRuleGetter, _resourceQueryFilterFactory, _traceLogger);
                        result = new ApplicationAccessChecker(currentScopeUserInfo, rulesGetter, _resourceQueryFilterFactory, directoryAccessChecker, _traceLogger) as IAccessChecker<T, TId>;
                        break;
                    }
                case "ModelApplication":
                    {
                        var directoryAccessChecker = new DirectoryAccessChecker(currentScopeUserInfo, innerRuleGetter, _resourceQueryFilterFactory, _traceLogger);
                        result = new ModelAccessChecker(currentScopeUserInfo, rulesGetter, _resourceQueryFilterFactory, directoryAccessChecker, _traceLogger) as IAccessChecker<T, TId>;
                        break;
                    }

            }
            if(result is null)
            {
                throw new ArgumentException($"Не удалось создать реализацию {typeof(IAccessChecker<T,TId>).Name}.");
            }
            
            result = new TraceAccessCheckerDecorator<T, TId>(result);

            return result;
        }
    }
}
