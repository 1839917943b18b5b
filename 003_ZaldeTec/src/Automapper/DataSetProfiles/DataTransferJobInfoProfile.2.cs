using AutoMapper;
using ZaldeTec.Models;

namespace ZaldeTec.Automapper.DataSetProfiles;

/// <summary>
/// Copies a job record; the target keeps its own Id and EtlTableId.
/// </summary>
public class DataTransferJobInfoProfile : Profile
{
    public DataTransferJobInfoProfile()
    {
        // Do not allow auto mapping Id & Source Table
        CreateMap<Models.DataTransferJobInfo, DataTransferJobInfo>()
            .ForMember(x => x.Id, opt => opt.Ignore())
            .ForMember(x => x.EtlTableId, opt => opt.Ignore());
    }
}
