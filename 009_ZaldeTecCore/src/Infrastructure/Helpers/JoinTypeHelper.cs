/*
 * Maps a filter count to an AND or OR join, returning null only for zero; any other count, even
 * negative, yields the join.
 */
using ZaldeTec.Core.Enums;

namespace ZaldeTec.Core.Infrastructure.Helpers;

public static class JoinTypeHelper
{
    public static JoinType? FromFiltersCountAnd(int filtersCount)
        => filtersCount is not 0 ? JoinType.AND : null;

    public static JoinType? FromFiltersCountOr(int filtersCount)
        => filtersCount is not 0 ? JoinType.OR : null;
}
