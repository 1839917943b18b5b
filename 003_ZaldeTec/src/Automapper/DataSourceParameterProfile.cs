/*
 * Maps data source parameters to and from their export view.
 */
using AutoMapper;
using ZaldeTec.Database.Entities;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.Automapper;

public class DataSourceParameterProfile : Profile
{
    public DataSourceParameterProfile()
    {
        CreateMap<DataSourceParameter, DataSourceParameterExportView>();
        // On import, Id and DataSourceId are not taken from the export.
        CreateMap<DataSourceParameterExportView, DataSourceParameter>()
            .ForMember(x => x.Id, opt => opt.Ignore())
            .ForMember(x => x.DataSourceId, opt => opt.Ignore());
    }
}
