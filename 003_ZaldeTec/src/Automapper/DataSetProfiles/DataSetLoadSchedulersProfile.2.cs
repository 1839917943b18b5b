/*
 * Registers a same-type map for DataSetLoadScheduler that copies scheduler values but leaves the
 * destination's Id, EtlTableId and DataSet navigation untouched.
 */
using AutoMapper;
using ZaldeTec.Models;
using ZaldeTec.Models.ETL.LoadScheduler;

namespace ZaldeTec.Automapper.DataSetProfiles;

public class DataSetLoadSchedulersProfile : Profile
{
    public DataSetLoadSchedulersProfile()
    {
        CreateMap<DataSetLoadScheduler, DataSetLoadScheduler>()
            .ForMember(x => x.Id, opt => opt.Ignore())                        
            .ForMember(x => x.EtlTableId, opt => opt.Ignore())
            .ForMember(x => x.DataSet, opt => opt.Ignore());
    }
}
