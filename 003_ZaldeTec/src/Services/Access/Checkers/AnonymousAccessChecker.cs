/*
 * Builds read-only access filters for the current scope's user. Any operation other than Read
 * yields a leaf that matches nothing, and so does any entity type missing from the accessor table.
 * For the five mapped types, the filter matches an entity whose Id appears in the matching id list
 * of the user's ReadAllowedSharedResources.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Resources.Services;
using ZaldeTec.Services.Access.Checkers.Base.FilterNodes;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Access.Checkers.Base.ScopeUserInfo;
using Directory = ZaldeTec.Database.Entities.Directory;

namespace ZaldeTec.Services.Access.Checkers;

public class AnonymousAccessChecker<T, TId> : IAccessChecker<T, TId> where T : IEntity<TId>
{
    public AnonymousAccessChecker(ICachedCurrentScopeUserInfo currentScopeUserInfo) =>
        _currentScopeUserInfo = currentScopeUserInfo;

    public async Task<FilterNode<T>> GetFilterAsync(AllowOperationType accessOperation)
    {
        if (accessOperation != AllowOperationType.Read)
            return CreateTicketAccessNode(x => false);

        // A type without an entry here gets no access even for Read, so adding a type to
        // _resourceAccessors is what opens it to this checker.
        if (!_resourceAccessors.TryGetValue(typeof(T), out var allowedResourcesFunc))
            return CreateTicketAccessNode(x => false);
        
        var userInfo = await _currentScopeUserInfo.GetInfoAsync();

        // Ids are compared as strings because TId is generic while the lists hold ints. For
        // example, an int Id 7 matches list entry 7 through "7" == "7". The userInfo fetched just
        // above is captured by the lambda.
        Expression<Func<T, bool>> containsExpression = resource =>
            allowedResourcesFunc(userInfo.ReadAllowedSharedResources)
                .Any(id => id.ToString() == resource.Id.ToString());
        
        return CreateTicketAccessNode(containsExpression);
    }

    private readonly ICachedCurrentScopeUserInfo _currentScopeUserInfo;

    /// <summary>
    /// Maps each entity type to a selector that picks its id list from the shared-resources info.
    /// </summary>
    private static readonly Dictionary<Type, Func<ReadAllowedSharedResourcesInfo, IEnumerable<int>>> _resourceAccessors =
        new()
        {
            { typeof(Application), r => r.ApplicationIds },
            { typeof(Dashboard), r => r.DashboardIds },
            { typeof(DashboardItem), r => r.DashboardItemIds },
            { typeof(Directory), r => r.DirectoryIds },
            { typeof(DataSet), r => r.DataSetIds },
        };

    private static FilterNode<T> CreateTicketAccessNode(Expression<Func<T, bool>> expression) =>
        new LeafFilterNode<T>(AccessChecker.TicketAccess, expression);
}
