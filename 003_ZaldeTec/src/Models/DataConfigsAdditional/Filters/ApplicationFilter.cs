/*
 * Links an application to a dimension filter, and exports that link through a static mapper
 * instead of the mapper it is given.
 */
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Infrastructure.Mappers;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Models.DataConfigsAdditional.Filters;

public sealed class ApplicationFilter : IExportable<ApplicationFilterExportView>
{
    public int Id { get; set; }

    public int ApplicationId { get; set; }

    public Application Application { get; set; }

    public int FilterId { get; set; }

    public DimensionFilter Filter { get; set; }

    public ApplicationFilterExportView Export(AutoMapper.IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.None)
    {
        // The result comes from the static mapper, so neither the given mapper nor settings affect
        // it.
        return BasicApplicationMapper.MapToApplicationFilterExportView(this);
    }
}
