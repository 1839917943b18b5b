/*
 * Stores one custom-values setting that links a dashboard item to an optional expression and a
 * type, and builds its export view by hand rather than through a map.
 */
using ZaldeTec.Core.Enums.DataConfigsAdditional;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Models.DataConfigsAdditional;

public sealed class CustomValuesConfig : IExportable<CustomValuesConfigExportView>
{
    public int Id { get; set; }

    public DashboardItem DashboardItem { get; set; }

    public int DashboardItemId { get; set; }

    public Expression Expression { get; set; }

    public int? ExpressionId { get; set; }

    public CustomValuesConfigType Type { get; set; }

    public CustomValuesConfigExportView Export(AutoMapper.IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.None)
    {
        // A null ExpressionId exports as -1, so null gives -1 and 7 stays 7. A loaded Expression
        // is exported with ExportSettingsEnum.None whatever settings were passed in, and stays
        // null when it is absent.
        return new CustomValuesConfigExportView
        {
            DashboardItemId = DashboardItemId,
            ExpressionId = ExpressionId.GetValueOrDefault(-1),
            Expression = Expression?.Export(mapper, ExportSettingsEnum.None),
            Type = Type
        };
    }
}
