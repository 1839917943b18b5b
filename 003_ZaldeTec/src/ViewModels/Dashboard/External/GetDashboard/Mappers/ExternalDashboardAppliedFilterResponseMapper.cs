/*
 * Maps a nullable DataConfigItem into the external applied-filter response shape. Plain fields are
 * copied one to one. String-valued kind fields are converted to external enum types through
 * ToEnum. The nested Properties and Settings objects are each built only when the matching source
 * part is present, and are otherwise left null.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Mappers;

internal static class ExternalDashboardAppliedFilterResponseMapper
{
    /// <summary>
    /// A null source returns null, so callers can pass optional config items through without
    /// checking them first.
    /// </summary>
    internal static ExternalDashboardAppliedFilterItemResponse? ToExternalAppliedFilterItem(this DataConfigItem? source)
    {
        if (source == null)
        {
            return null;
        }

        // The top-level Type goes straight to ToEnum, but each optional property kind uses ?.
        // first, so a missing FilterType, Join or Axis stays null instead of being converted.
        // Settings copies only Width and OldWidth.
        var item = new ExternalDashboardAppliedFilterItemResponse
        {
            Type = source.Type.ToEnum<Core.Enums.External.ExternalConfigValueType>(),
            Properties = source.Properties == null
                ? null
                : new ExternalDashboardAppliedFilterPropertiesResponse
                {
                    Id = source.Properties.Id,
                    Title = source.Properties.Title,
                    Enabled = source.Properties.Enabled,
                    Formula = source.Properties.Formula,
                    IsSqlMode = source.Properties.IsSqlMode,
                    OriginalFormula = source.Properties.OriginalFormula,
                    Values = source.Properties.Values,
                    FilterType = source.Properties.FilterType?.ToEnum<Core.Enums.External.ExternalFilterType>(),
                    NotNullSwitch = source.Properties.NotNullSwitch,
                    Join = source.Properties.Join?.ToEnum<Core.Enums.External.ExternalJoinType>(),
                    IsDeleted = source.Properties.IsDeleted,
                    FilterCategory = source.Properties.FilterCategory?.ToEnum<Core.Enums.External.ExternalFilterCategory>(),
                    SortType = source.Properties.SortType?.ToEnum<Core.Enums.External.ExternalConfigSortType>(),
                    Type = source.Properties.Type?.ToEnum<Core.Enums.External.ExternalConfigValueType>(),
                    ApplyFor = source.Properties.ApplyFor?.ToEnum<Core.Enums.External.ExternalRowOrColumnType>(),
                    IsPlusMinus = source.Properties.IsPlusMinus,
                    Axis = source.Properties.Axis?.ToEnum<Core.Enums.External.ExternalSortAxis>(),
                    Key = source.Properties.Key,
                    SortingColumnStack = source.Properties.SortingColumnStack,
                    FormatName = source.Properties.FormatName,
                    Count = source.Properties.Count,
                    MergeOther = source.Properties.MergeOther,
                    OtherAlias = source.Properties.OtherAlias
                },
            Settings = source.Settings == null
                ? null
                : new ExternalDashboardAppliedFilterSettingsResponse
                {
                    Width = source.Settings.Width,
                    OldWidth = source.Settings.OldWidth
                }
        };

        return item;
    }
}
