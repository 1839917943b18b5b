/*
 * Defines an entity-to-entity map for DataSetLoadScheduler that copies its values but leaves Id,
 * EtlTableId and the DataSet navigation as they are on the target.
 */
using AutoMapper;
using ZaldeTec.Database.Entities.ETL.LoadScheduler;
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
