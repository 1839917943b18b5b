/*
 * Gives data source categories a sort order in which Library moves to the end and every category
 * declared after it moves up one place. It also marks Json and Library as file-based.
 */
using ZaldeTec.Core.Enums;

namespace ZaldeTec.Infrastructure.Helpers;

public static class CategoryEnumExtension
{
    /// <summary>
    /// This is the largest underlying value in the enum, computed once. GetOrder gives it to
    /// Library, so Library sorts after every other category.
    /// </summary>
    private static readonly int Max = Enum.GetValues(typeof(DataSourceCategory))
        .Cast<int>()
        .Max();

    public static int GetOrder(this DataSourceCategory dataSourceCategory)
    {
        if (dataSourceCategory == DataSourceCategory.Library)
        {
            return Max;
        }

        return dataSourceCategory > DataSourceCategory.Library ? (int)dataSourceCategory - 1 : (int)dataSourceCategory;
    }

    public static bool IsFileSourceCategory(this DataSourceCategory category)
        => category is DataSourceCategory.Json or DataSourceCategory.Library;
}
