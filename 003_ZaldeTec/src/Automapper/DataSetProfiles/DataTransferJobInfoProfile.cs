/*
 * Copies one DataTransferJobInfo onto another while the destination keeps its own Id and
 * EtlTableId.
 */
using AutoMapper;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Automapper.DataSetProfiles;

public class DataTransferJobInfoProfile : Profile
{
    public DataTransferJobInfoProfile()
    {
        CreateMap<DataTransferJobInfo, DataTransferJobInfo>()
            .ForMember(x => x.Id, opt => opt.Ignore())
            .ForMember(x => x.EtlTableId, opt => opt.Ignore());
    }
}
