/*
 * Extension methods that turn an access checker's per-operation filters into query operations.
 * Each method asks the checker for a filter node per operation through GetFilterAsync and uses it
 * as a predicate expression. The predicate is composed into an IQueryable to filter it, compiled
 * to test one object in memory, or, in WithModifiersAsync, invoked nine times inside one
 * projection that yields each entity with a flag per operation. GetAccessOperationsAsync runs that
 * projection into a dictionary, and SelectEntityId narrows the projected rows to entity ids while
 * keeping the flags.
 */
using LinqKit;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Infrastructure.Extensions;
using System.Linq.Expressions;
using System.Reflection;

namespace ZaldeTec.Services.Access.Checkers.Base.Interfaces
{
    public static class IAccessCheckerExtenstions
    {
        /// <summary>
        /// Enumerating the projection executes the query here; keys are the entities themselves, so
        /// two rows that are equal under T's equality make ToDictionary throw.
        /// </summary>
        public static async Task<IDictionary<T, IEnumerable<AllowOperationType>>> GetAccessOperationsAsync<T, TId>(
            this IAccessChecker<T, TId> checker,
            IQueryable<T> resources,
            CancellationToken cToken = default)
            where T : IEntity<TId>
        {
            var modifiersList = await checker.WithModifiersAsync(resources);

            var result = modifiersList.ToDictionary(
                x => x.Entity,
                x => x.GetEnabledOperations());

            return result;
        }

        public static async Task<IQueryable<T>> AddFilterByOperationAsync<T, TId>(
            this IAccessChecker<T, TId> checker,
            IQueryable<T> resources,
            AllowOperationType accessOperation,
            CancellationToken cToken = default)
            where T : IEntity<TId>
        {
            var filterNode = await checker.GetFilterAsync(accessOperation);

            // The node is converted to an expression rather than compiled, so the filter stays
            // part of the query and is evaluated by its provider.
            return resources.Where((Expression<Func<T, bool>>)filterNode);
        }

        public static async Task<bool> CheckAsync<T, TId>(
            this IAccessChecker<T, TId> checker,
            T resource,
            AllowOperationType accessOperation,
            CancellationToken cToken = default)
            where T : IEntity<TId>
        {
            var filterNode = await checker.GetFilterAsync(accessOperation);

            // Compiles the predicate on every call and runs it against the single object in
            // memory, so no query source is involved.
            return filterNode.GetExpression().Compile()(resource);
        }

        public static async Task<IQueryable<Modifiers<T>>> WithModifiersAsync<T, TId>(
            this IAccessChecker<T, TId> checker,
            IQueryable<T> query)
            where T : IEntity<TId>
        {
            // The nine filters are fetched one after another, each awaited before the next request
            // starts; the fetch order does not affect which property each one is bound to.
            var readFilterNode = await checker.GetFilterAsync(AllowOperationType.Read);
            var readExpression = (Expression<Func<T, bool>>)readFilterNode;

            var createFilterNode = await checker.GetFilterAsync(AllowOperationType.Create);
            var createExpression = (Expression<Func<T, bool>>)createFilterNode;

            var deleteFilterNode = await checker.GetFilterAsync(AllowOperationType.Delete);
            var deleteExpression = (Expression<Func<T, bool>>)deleteFilterNode;

            var updateFilterNode = await checker.GetFilterAsync(AllowOperationType.Update);
            var updateExpression = (Expression<Func<T, bool>>)updateFilterNode;

            var exportFilterNode = await checker.GetFilterAsync(AllowOperationType.Export);
            var exportExpression = (Expression<Func<T, bool>>)exportFilterNode;

            var duplicateFilterNode = await checker.GetFilterAsync(AllowOperationType.Duplicate);
            var duplicateExpression = (Expression<Func<T, bool>>)duplicateFilterNode;

            var publishFilterNode = await checker.GetFilterAsync(AllowOperationType.Publish);
            var publishExpression = (Expression<Func<T, bool>>)publishFilterNode;

            var changeOwnerFilterNode = await checker.GetFilterAsync(AllowOperationType.ChangeOwner);
            var changeOwnerExpression = (Expression<Func<T, bool>>)changeOwnerFilterNode;

            var exportDataFilterNode = await checker.GetFilterAsync(AllowOperationType.ExportData);
            var exportDataExpression = (Expression<Func<T, bool>>)exportDataFilterNode;

            // One shared parameter: each predicate is invoked with this same entity, so every flag
            // in a row describes that row's entity.
            var entityParam = Expression.Parameter(typeof(T), "x_with_modifiers");

            // Builds x_with_modifiers => new Modifiers<T> { Entity = x_with_modifiers, Read =
            // readPredicate(x_with_modifiers), ... } with one binding per operation, so a single
            // Select returns each entity with all its permission flags instead of needing nine
            // separate queries.
            var modifiersExpression = Expression.Lambda<Func<T, Modifiers<T>>>(
                Expression.MemberInit(
                    Expression.New(typeof(Modifiers<T>)),
                    Expression.Bind(typeof(Modifiers<T>).GetProperty(nameof(Modifiers<T>.Entity))!, entityParam),
                    Expression.Bind(
                        PropertyStorage<T>._readPropertyInfo,
                        Expression.Invoke(readExpression, entityParam)),
                    Expression.Bind(PropertyStorage<T>._createPropertyInfo, Expression.Invoke(createExpression, entityParam)),
                    Expression.Bind(PropertyStorage<T>._updatePropertyInfo, Expression.Invoke(updateExpression, entityParam)),
                    Expression.Bind(PropertyStorage<T>._deletePropertyInfo, Expression.Invoke(deleteExpression, entityParam)),
                    Expression.Bind(PropertyStorage<T>._exportPropertyInfo, Expression.Invoke(exportExpression, entityParam)),
                    Expression.Bind(PropertyStorage<T>._duplicatePropertyInfo, Expression.Invoke(duplicateExpression, entityParam)),
                    Expression.Bind(PropertyStorage<T>._publishPropertyInfo, Expression.Invoke(publishExpression, entityParam)),
                    Expression.Bind(PropertyStorage<T>._changeOwnerPropertyInfo, Expression.Invoke(changeOwnerExpression, entityParam)),
                    Expression.Bind(PropertyStorage<T>._exportDataPropertyInfo, Expression.Invoke(exportDataExpression, entityParam))),
                entityParam);

            // Only composes the projection; nothing runs until the caller enumerates the result.
            var result = query.Select(modifiersExpression);

            return result;
        }

        /// <summary>
        /// Holds the Modifiers&lt;T&gt; property lookups in static fields, which the runtime
        /// initializes once per closed T, so repeated WithModifiersAsync calls skip the reflection;
        /// nameof ties each lookup to a real property at compile time.
        /// </summary>
        private static class PropertyStorage<T>
        {
            public static readonly PropertyInfo _readPropertyInfo = typeof(Modifiers<T>)
                    .GetProperty(nameof(Modifiers<T>.Read))!;

            public static readonly PropertyInfo _createPropertyInfo = typeof(Modifiers<T>)
                    .GetProperty(nameof(Modifiers<T>.Create))!;

            public static readonly PropertyInfo _updatePropertyInfo = typeof(Modifiers<T>)
                    .GetProperty(nameof(Modifiers<T>.Update))!;

            public static readonly PropertyInfo _deletePropertyInfo = typeof(Modifiers<T>)
                    .GetProperty(nameof(Modifiers<T>.Delete))!;

            public static readonly PropertyInfo _exportPropertyInfo = typeof(Modifiers<T>)
                    .GetProperty(nameof(Modifiers<T>.Export))!;

            public static readonly PropertyInfo _duplicatePropertyInfo = typeof(Modifiers<T>)
                    .GetProperty(nameof(Modifiers<T>.Duplicate))!;

            public static readonly PropertyInfo _publishPropertyInfo = typeof(Modifiers<T>)
                    .GetProperty(nameof(Modifiers<T>.Publish))!;

            public static readonly PropertyInfo _changeOwnerPropertyInfo = typeof(Modifiers<T>)
                    .GetProperty(nameof(Modifiers<T>.ChangeOwner))!;

            public static readonly PropertyInfo _exportDataPropertyInfo = typeof(Modifiers<T>)
                    .GetProperty(nameof(Modifiers<T>.ExportData))!;
        }

        /// <summary>
        /// Projects each row to a Modifiers&lt;TId&gt; whose Entity is the entity's Id, with all
        /// nine flags copied unchanged; for example, a row whose entity has Id 42 and only Read set
        /// becomes Entity = 42, Read = true and every other flag false.
        /// </summary>
        public static IQueryable<Modifiers<TId>> SelectEntityId<T, TId>(this IQueryable<Modifiers<T>> query)
            where T : class, IEntity<TId>
        {
            var param = Expression.Parameter(typeof(Modifiers<T>), "m");

            // Binds through accessor methods: Expression.Bind and Expression.Property accept a
            // property's set or get method and resolve the property from it, and the Id getter
            // comes from IEntity<TId>, which T is constrained to implement.
            var memberInit = Expression.MemberInit(
                Expression.New(typeof(Modifiers<TId>)),
                Expression.Bind(typeof(Modifiers<TId>).GetMethod("set_Entity", new Type[] { typeof(TId) }), Expression.Property(Expression.Property(param, typeof(Modifiers<T>).GetMethod("get_Entity", Array.Empty<Type>())), typeof(IEntity<TId>).GetMethod("get_Id", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, Array.Empty<Type>(), null))),
                Expression.Bind(typeof(Modifiers<TId>).GetMethod("set_Read", new Type[] { typeof(bool) }), Expression.Property(param, typeof(Modifiers<T>).GetMethod("get_Read", Array.Empty<Type>()))),
                Expression.Bind(typeof(Modifiers<TId>).GetMethod("set_Create", new Type[] { typeof(bool) }), Expression.Property(param, typeof(Modifiers<T>).GetMethod("get_Create", Array.Empty<Type>()))),
                Expression.Bind(typeof(Modifiers<TId>).GetMethod("set_Update", new Type[] { typeof(bool) }), Expression.Property(param, typeof(Modifiers<T>).GetMethod("get_Update", Array.Empty<Type>()))),
                Expression.Bind(typeof(Modifiers<TId>).GetMethod("set_Delete", new Type[] { typeof(bool) }), Expression.Property(param, typeof(Modifiers<T>).GetMethod("get_Delete", Array.Empty<Type>()))),
                Expression.Bind(typeof(Modifiers<TId>).GetMethod("set_Export", new Type[] { typeof(bool) }), Expression.Property(param, typeof(Modifiers<T>).GetMethod("get_Export", Array.Empty<Type>()))),
                Expression.Bind(typeof(Modifiers<TId>).GetMethod("set_Duplicate", new Type[] { typeof(bool) }), Expression.Property(param, typeof(Modifiers<T>).GetMethod("get_Duplicate", Array.Empty<Type>()))),
                Expression.Bind(typeof(Modifiers<TId>).GetMethod("set_Publish", new Type[] { typeof(bool) }), Expression.Property(param, typeof(Modifiers<T>).GetMethod("get_Publish", Array.Empty<Type>()))),
                Expression.Bind(typeof(Modifiers<TId>).GetMethod("set_ChangeOwner", new Type[] { typeof(bool) }), Expression.Property(param, typeof(Modifiers<T>).GetMethod("get_ChangeOwner", Array.Empty<Type>()))),
                Expression.Bind(typeof(Modifiers<TId>).GetMethod("set_ExportData", new Type[] { typeof(bool) }), Expression.Property(param, typeof(Modifiers<T>).GetMethod("get_ExportData", Array.Empty<Type>()))));

            // The lambda wraps the member init around parameter m so that Select can treat it as a
            // projection.
            var callExpression = Expression.Lambda<Func<Modifiers<T>, Modifiers<TId>>>(memberInit, param);

            var result = query.Select(callExpression);

            return result;
        }
    }
}
