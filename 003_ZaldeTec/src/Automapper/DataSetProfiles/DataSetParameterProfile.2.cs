/*
 * Defines AutoMapper maps for DataSetParameter: a same-type copy, and a round trip through
 * DataSetParameterExportView. Both inbound directions skip Id and EtlTableId, so the destination
 * keeps its own key and table link.
 */
using AutoMapper;
using ZaldeTec.Models;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Automapper.DataSetProfiles;

public sealed class DataSetParameterProfile : Profile
{
    public DataSetParameterProfile()
    {
        CreateMap<DataSetParameter, DataSetParameter>()
            .ForMember(x => x.Id, opt => opt.Ignore())
            .ForMember(x => x.EtlTableId, opt => opt.Ignore());

        CreateMap<DataSetParameter, DataSetParameterExportView>();

        CreateMap<DataSetParameterExportView, DataSetParameter>()
            .ForMember(x => x.Id, opt => opt.Ignore())
            .ForMember(x => x.EtlTableId, opt => opt.Ignore());
    }
}
