/*
 * Maps data source parameters to and from their export form. On import, Id and DataSourceId are
 * ignored, so the target keeps its own keys.
 */
using AutoMapper;
using ZaldeTec.Models;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Automapper
{
    public class DataSourceParameterProfile : Profile
    {
        public DataSourceParameterProfile()
        {
            CreateMap<DataSourceParameter, DataSourceParameterExportView>();
            CreateMap<DataSourceParameterExportView, DataSourceParameter>()
                .ForMember(x => x.Id, opt => { opt.Ignore(); })
                .ForMember(x => x.DataSourceId, opt => { opt.Ignore(); });
        }
    }
}
