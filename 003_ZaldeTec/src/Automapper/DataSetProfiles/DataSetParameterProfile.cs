/*
 * Maps DataSetParameter onto another DataSetParameter and to and from its export view, with each
 * map into the entity skipping Id and EtlTableId.
 */
using AutoMapper;
using ZaldeTec.Database.Entities;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.Automapper.DataSetProfiles;

public sealed class DataSetParameterProfile : Profile
{
    public DataSetParameterProfile()
    {
        CreateMap<DataSetParameter, DataSetParameter>()
            .ForMember(x => x.Id, opt => opt.Ignore())
            .ForMember(x => x.EtlTableId, opt => opt.Ignore());

        // The outgoing export map matches members by name and ignores none of them.
        CreateMap<DataSetParameter, DataSetParameterExportView>();
        CreateMap<DataSetParameterExportView, DataSetParameter>()
            .ForMember(x => x.Id, opt => opt.Ignore())
            .ForMember(x => x.EtlTableId, opt => opt.Ignore());
    }
}
