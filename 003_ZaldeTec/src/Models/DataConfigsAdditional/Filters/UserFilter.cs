/*
 * Assigns a dimension filter to a user, stored by user id string, within an application, and
 * exports the assignment through AutoMapper.
 */
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Models.DataConfigsAdditional.Filters;

public class UserFilter : IExportable<UserFilterExportView>
{
    public int Id { get; set; }

    public int ApplicationId { get; set; }

    public Application Application { get; set; }

    public int FilterId { get; set; }

    public DimensionFilter Filter { get; set; }

    public string UserId { get; set; }

    public UserFilterExportView Export(AutoMapper.IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.None)
    {
        // The copied fields come from the map configuration; settings do not change them.
        return mapper.Map<UserFilterExportView>(this);
    }
}
