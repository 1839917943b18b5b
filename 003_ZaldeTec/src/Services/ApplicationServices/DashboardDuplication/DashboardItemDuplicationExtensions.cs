using ZaldeTec.CloneExtensions;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.DataConfigs;

namespace ZaldeTec.Services.ApplicationServices.DashboardDuplication;

/// <summary>
/// Builds the copy of a dashboard item for DuplicateApplicationDashboardsService.
/// </summary>
internal static class DashboardItemDuplicationExtensions
{
    /// <summary>
    /// Clones the item into the given dashboard (it is added to its Items) with the copied fields of
    /// fieldsMapping. Child items are not cloned here: each child is copied as an item of its own.
    /// A measure of a public expression points at that expression; any other measure at the copy
    /// registered for its original expression in expressionsMapping.
    /// </summary>
    public static DashboardItem ToNewDashboardItem(
        this DashboardItem item,
        Dashboard dashboard,
        IReadOnlyDictionary<int, DashboardItemField> fieldsMapping,
        IReadOnlyDictionary<int, Expression> expressionsMapping,
        IReadOnlyDictionary<int, (Expression Expression, bool IsNew)> publicMeasures)
    {
        var newItem = item.Clone();
        newItem.Dashboard = dashboard;
        newItem.ChildItems = new List<DashboardItem>();
        newItem.DashboardItemFields = fieldsMapping.Values.ToList();

        foreach (var measure in newItem.DashboardItemFields
                     .Select(f => f.DashboardItemMeasure)
                     .Where(m => m?.ExpressionId is not null))
        {
            var expressionId = measure!.ExpressionId!.Value;
            if (publicMeasures.TryGetValue(expressionId, out var publicExpression))
                measure.Expression = publicExpression.Expression;
            else if (expressionsMapping.TryGetValue(expressionId, out var expression))
                measure.Expression = expression;
        }

        dashboard.Items.Add(newItem);
        return newItem;
    }
}
