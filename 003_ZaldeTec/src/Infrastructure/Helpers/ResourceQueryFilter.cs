using LinqKit;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Infrastructure.Helpers.FilterHandlers;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Identity;
using System.Linq.Expressions;
using QLicenseCore;
using ZaldeTec.Database.Models.Interfaces;
using Microsoft.Extensions.Logging;
using ZaldeTec.Services.Access.Checkers.Base.ScopeUserInfo;
using Directory = ZaldeTec.Database.Entities.Directory;

namespace ZaldeTec.Infrastructure.Helpers
{
    /// <summary>
    /// Фильтр запросов пользователя.
    /// </summary>
    /// <typeparam name="T">Сущность запроса.</typeparam>
    public class ResourceQueryFilter<T> : IResourceQueryFilter<T>
    {
        /// <summary>
        /// Обработчики для разбора правил доступа.
        /// </summary>
        private readonly List<ISecurityFilterHandler<T>> _handlers;
        /// <summary>
        /// Правила фильтрации доступа и тип наложения.
        /// </summary>
        private readonly List<(Expression<Func<T, bool>>, FilterJoinType?)> _filters = new();
        
        /// <summary>
        /// Конструктор, добавляет обработчики правил доступа.
        /// </summary>
        /// <param name="handlers">Обработчики правил доступа.</param>
        public ResourceQueryFilter(IEnumerable<ISecurityFilterHandler<T>> handlers)
        {
            // The handlers are copied once, so a lazy sequence such as a Union result is not
            // enumerated again for every rule.
            _handlers = handlers.ToList();
        }
        
        /// <summary>
        /// Добавляет правило фильтрации.
        /// </summary>
        /// <param name="securityFilter">Правило доступа, которое требуется обработать.</param>
        public void AddFilter(SecurityFilter securityFilter)
        {
            // Only the first handler whose CanHandle accepts the rule is used, so the order of the
            // handler lists decides which handler wins.
            var handler = _handlers.FirstOrDefault(h => h.CanHandle(securityFilter));
            // A rule that no handler accepts is still added, as a condition that matches nothing.
            // Inside an AND group it empties the whole group. In an OR chain it adds nothing. It
            // is not logged as unsupported.
            var source = (Expression<Func<T, bool>>)(x => false);

            if (handler is not null)
            {
                // An empty result throws NotSupportedException. CreateFilter logs it, and the rule
                // is left out entirely, because the Add below is never reached. More than one
                // expression makes SingleOrDefault throw.
                source = this.Bind(context => handler.HandleAsync(context, securityFilter)).SingleOrDefault() ?? throw new NotSupportedException("Фильтр должен содержать только одно выражение.");
            }

            _filters.Add((source, securityFilter.Join));
        }

        /// <summary>
        /// Возвращает отфильтрованные правилами доступ запросы.
        /// </summary>
        /// <returns>Выражения, фильтрующие запросы.</returns>
        public IEnumerable<Expression<Func<T, bool>>> GetFilters()
        {
            // With no rules nothing is visible, expressed as a single condition that is always
            // false.
            if (!_filters.Any())
            {
                return [x => false];
            }

            // A lone rule is returned as it is, and its join type plays no part.
            if (_filters.Count == 1)
            {
                return new[] { _filters[0].Item1 };
            }

            var and = _filters[0].Item1;
            // This seeds the OR chain. False is neutral under OR, so the seed adds no rows.
            var or = (Expression<Func<T, bool>>)(x => false);
            
            // Rules are grouped from left to right. An And join extends the current group. Any
            // other join, null included, closes the group and starts a new one, so AND binds
            // tighter than OR. For A, B(And), C(Or), D(And) the result is (A && B) || (C && D).
            // The join of the first rule is never read.
            for (var i = 1; i < _filters.Count; i++)
            {
                var join = _filters[i].Item2;
                
                if (join is FilterJoinType.And)
                {
                    and = and.And(_filters[i].Item1);
                    continue;
                }

                or = or.Or(and);
                and = _filters[i].Item1;
            }

            // The last open group is never closed inside the loop and has to be added here.
            // Without this, the trailing rules would be dropped.
            or = or.Or(and);

            // The whole rule set is returned as one combined expression.
            return new[] { or };
        }
    }

    /// <summary>
    /// Фабрика фильтра запросов пользователя.
    /// </summary>
    public class ResourceQueryFilterFactory
    {
        private readonly ILogger<ResourceQueryFilterFactory> _logger;
        
        /// <summary>
        /// Ctor
        /// </summary>
        public ResourceQueryFilterFactory(ILogger<ResourceQueryFilterFactory> _logger)
        {
            this._logger = _logger;
        }
        
        /// <summary>
        /// Создает фильтр запросов для пользователя.
        /// </summary>
        /// <typeparam name="T">Сущность запроса.</typeparam>
        /// <param name="filters">Фильтры запросов пользователя.</param>
        /// <param name="filterContext">Контекст фильтра.</param>
        /// <returns>Фильтр запросов пользователя.</returns>
        public IQueryFilter<T> CreateFilter<T>(IReadOnlyList<SecurityFilter> filters, FilterContext? filterContext)
        {
            var filter = GetResourceQueryFilter<T>(filterContext);
            
            // Each rule is added on its own, so a rejected rule does not stop the rules after it.
            // Only NotSupportedException and ArgumentException are logged and skipped. Any other
            // exception leaves this method.
            foreach (var securityFilter in filters)
            {
                try
                {
                    filter.AddFilter(securityFilter);
                }
                catch (Exception ex) when (ex is NotSupportedException or ArgumentException)
                {
                    _logger.LogWarning(ex, $"Ошибка формирования фильтра: {securityFilter}");
                }
            }
            
            // With an empty rule list the returned filter still hides everything, because
            // GetFilters then yields a condition that is always false.
            return filter;
        }

        /// <summary>
        /// Получает экземпляр <see cref="IResourceQueryFilter{TEntity}"/> на основе параметров и правил фильтрации.
        /// </summary>
        /// <param name="filterContext">Контекст фильтра.</param>
        /// <typeparam name="T">Тип сущности, для которой нужно получить фильтр запросов.</typeparam>
        /// <returns>Фильтр запросов.</returns>
        /// <exception cref="NotSupportedException">Выбрасывается если не поддерживается тип сущности для создания фильтра.</exception>
        private static IResourceQueryFilter<T> GetResourceQueryFilter<T>(FilterContext? filterContext)
        {
            // The user, licence, group and audit cases ignore the context, so null is allowed for
            // them. The other cases read filterContext!.Value, which throws
            // InvalidOperationException when the context is null. An unsupported entity type
            // throws NotSupportedException, and because this call runs before the per-rule catch
            // in CreateFilter, it reaches the caller.
            return typeof(T) switch
            {
                { } type when type == typeof(Directory) => (IResourceQueryFilter<T>)CreateResourceQueryFilter<Directory>(filterContext),
                { } type when type == typeof(Application) => (IResourceQueryFilter<T>)CreateResourceQueryFilter<Application>(filterContext),
                { } type when type == typeof(ModelApplication) => (IResourceQueryFilter<T>)CreateResourceQueryFilter<ModelApplication>(filterContext),
                { } type when type == typeof(DataSet) => (IResourceQueryFilter<T>)CreateResourceQueryFilter(filterContext!.Value, [new ConnectionTypeFilterHandler()]),
                { } type when type == typeof(Theme) => (IResourceQueryFilter<T>)CreateResourceQueryFilter<Theme>(filterContext),
                { } type when type == typeof(Visualization) => (IResourceQueryFilter<T>)CreateResourceQueryFilter<Visualization>(filterContext),
                { } type when type == typeof(Dashboard) => (IResourceQueryFilter<T>)CreateResourceQueryFilter<Dashboard>(filterContext),
                { } type when type == typeof(DataSource) => (IResourceQueryFilter<T>)CreateResourceQueryFilter(filterContext!.Value, [new DataSourceTypeFilterHandler()]),
                { } type when type == typeof(UserInfo) => (IResourceQueryFilter<T>)CreateUserInfoFilters(filterContext),
                { } type when type == typeof(ZaldeTecUser) => (IResourceQueryFilter<T>)CreateUserQueryFilter(),
                { } type when type == typeof(UserLicenseReference) => (IResourceQueryFilter<T>)CreateUserLicenseReferenceQueryFilter(),
                { } type when type == typeof(UserGroupRelationship) => (IResourceQueryFilter<T>)CreateUserGroupQueryFilter(),
                { } type when type == typeof(UsersAuditLog) => (IResourceQueryFilter<T>)CreateUserAuditLogsFilter(),
                { } type when type == typeof(BILicenseTypes) => (IResourceQueryFilter<T>)CreateUserLicenseFilter(),
                _ => throw new NotSupportedException($"Фильтры для типа {typeof(T).Name} не поддерживаются.")
            };
        }

        /// <summary>
        /// Создать фильтрацию для <see cref="UserInfo"/>.
        /// </summary>
        /// <param name="filterContext">Контекст фильтра.</param>
        /// <returns>Экземпляр фильтра запросов</returns>
        private static IResourceQueryFilter<UserInfo> CreateUserInfoFilters(FilterContext? filterContext)
        {
            return new ResourceQueryFilter<UserInfo>(UserInfoFilterHandlers(filterContext!.Value));
        }

        /// <summary>
        /// Создать фильтрацию для пользователей.
        /// </summary>
        /// <returns>Экземпляр фильтра запросов</returns>
        private static IResourceQueryFilter<ZaldeTecUser> CreateUserQueryFilter()
        {
            return new ResourceQueryFilter<ZaldeTecUser>(UserFilterHandlers());
        }

        /// <summary>
        /// Создать фильтрацию для пользователей licenses.
        /// </summary>
        /// <returns>Экземпляр фильтра запросов</returns>
        private static IResourceQueryFilter<UserLicenseReference> CreateUserLicenseReferenceQueryFilter()
        {
            return new ResourceQueryFilter<UserLicenseReference>(UserLicenseReferenceFilterHandlers());
        }

        /// <summary>
        /// Создать фильтрацию для Групп пользователей.
        /// </summary>
        /// <returns>Экземпляр фильтра запросов</returns>
        private static IResourceQueryFilter<UserGroupRelationship> CreateUserGroupQueryFilter()
        {
            return new ResourceQueryFilter<UserGroupRelationship>(UserGroupHandlers());
        }

        /// <summary>
        /// Создать фильтрацию для журнала событий пользователей.
        /// </summary>
        /// <returns>Экземпляр фильтра запросов</returns>
        private static IResourceQueryFilter<ZaldeTec.Database.Entities.Identity.UsersAuditLog> CreateUserAuditLogsFilter()
        {
            return new ResourceQueryFilter<UsersAuditLog>(UserAuditLogsFilterHandlers());
        }

        /// <summary>
        /// Создать фильтрацию для лицензий.
        /// </summary>
        /// <returns>Экземпляр фильтра запросов</returns>
        private static IResourceQueryFilter<BILicenseTypes> CreateUserLicenseFilter()
        {
            return new ResourceQueryFilter<BILicenseTypes>(UserLicenseFilterHandlers());
        }

        /// <summary>
        /// Создает фильтр запросов с общими обработчиками фильтров ресурса.
        /// </summary>
        /// <param name="filterContext">Контекст фильтра.</param>
        /// <returns>Созданный экземпляр <see cref="ResourceQueryFilter{TEntity}"/>.</returns>
        private static ResourceQueryFilter<TEntity> CreateResourceQueryFilter<TEntity>(FilterContext? filterContext)
            where TEntity : IResourceWithOwner<int>
        {
            return new ResourceQueryFilter<TEntity>(ResourceFilterHandlers<TEntity>(filterContext!.Value));
        }

        /// <summary>
        /// Создает фильтр запросов с общими обработчиками фильтров ресурса и пользовательскими обработчиками.
        /// </summary>
        /// <param name="filterContext">Контекст фильтра.</param>
        /// <param name="additionalHandlers">Массив дополнительных обработчиков фильтра безопасности.</param>
        /// <returns>Созданный экземпляр <see cref="ResourceQueryFilter{TEntity}"/>.</returns>
        private static ResourceQueryFilter<TEntity> CreateResourceQueryFilter<TEntity>(
            FilterContext filterContext,
            ISecurityFilterHandler<TEntity>[] additionalHandlers)
            where TEntity : IResourceWithOwner<int>
        {
            // The common handlers come first, so they win over the additional handlers when both
            // accept a rule. Union drops handlers that compare equal and keeps the first
            // occurrence.
            var handlers = ResourceFilterHandlers<TEntity>(filterContext).Union(additionalHandlers);

            return new ResourceQueryFilter<TEntity>(handlers);
        }

        /// <summary>
        /// Получить обработчики фильтров запросов доступа.
        /// </summary>
        /// <returns>Обработчики фильтров запросов доступа.</returns>
        private static ISecurityFilterHandler<UserGroupRelationship>[] UserGroupHandlers()
        {
            return [
                    new UserGroupIdFilterHandler(),
                    new UserGroupNameFilterHandler(),
                ];
        }

        /// <summary>
        /// Получить обработчики фильтров запросов доступа.
        /// </summary>
        /// <param name="filterContext">Контекст фильтра.</param>
        /// <returns>Обработчики фильтров запросов доступа.</returns>
        private static ISecurityFilterHandler<TEntity>[] ResourceFilterHandlers<TEntity>(FilterContext filterContext)
            where TEntity : IResourceWithOwner<int>
        {
            // Order matters because the first handler that accepts a rule handles it. The
            // current-user owner handler is tried before the general owner handler.
            return
            [
                new IdResourceFilterHandler<TEntity>(),
                new NameResourceFilterHandler<TEntity>(),
                new OwnerIsCurrentUserFilterHandler<TEntity>(filterContext),
                new OwnerResourceFilterHandler<TEntity>()
            ];
        }

        /// <summary>
        /// Получить обработчики фильтров запросов доступа.
        /// </summary>
        /// <param name="filterContext">Контекст фильтра.</param>
        /// <returns>Обработчики фильтров запросов доступа.</returns>
        private static ISecurityFilterHandler<UserInfo>[] UserInfoFilterHandlers(FilterContext filterContext)
        {
            return [
                new UserIdForUserInfoFilterHandler(),
                new UserNameForUserInfoFilterHandler(),
                new EmailForUserInfoFilterHandler(),
                new GroupIdForUserInfoFilterHandler(),
                new GroupNameForUserInfoFilterHandler(),
                new LicenseTypeForUserInfoFilterHandler(),
                new ModifiedByForUserInfoFilterHandler()
                ];
        }

        /// <summary>
        /// Получить обработчики фильтров запросов доступа.
        /// </summary>
        /// <returns>Обработчики фильтров запросов доступа.</returns>
        private static ISecurityFilterHandler<ZaldeTecUser>[] UserFilterHandlers()
        {
            return [
                   new UserIdFilterHandler(),
                   new UserNameFilterHandler(),
                   new UserEmailFilterHandler(),
                   new UserGroupNameForZaldeTecUserFilterHandler(),
                   new UserGroupIdForZaldeTecUserFilterHandler()
                ];
        }

        /// <summary>
        /// Получить обработчики фильтров запросов доступа.
        /// </summary>
        /// <returns>Обработчики фильтров запросов доступа.</returns>
        private static ISecurityFilterHandler<UserLicenseReference>[] UserLicenseReferenceFilterHandlers()
        {
            return [
                   new UserLicenseTypeFilterHandler()
                ];
        }

        /// <summary>
        /// Получить обработчики фильтров запросов к журналу событий
        /// </summary>
        /// <returns>Обработчики фильтров запросов доступа</returns>
        private static ISecurityFilterHandler<UsersAuditLog>[] UserAuditLogsFilterHandlers()
        {
            return [
                   new UserModifiedByFilterHandler()
                ];
        }
        
        /// <summary>
        /// Получить обработчики фильтров запросов к лицензиям
        /// </summary>
        /// <returns>Обработчики фильтров запросов доступа</returns>
        private static ISecurityFilterHandler<BILicenseTypes>[] UserLicenseFilterHandlers()
        {
            return [
                   new UserLicenseTypeForZaldeTecUserFilterHandler()
                ];
        }
    }
}
