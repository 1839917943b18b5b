/*
 * Registers AutoMapper maps that turn admin requests, view models and export views into
 * DataSetField entities, plus one map from the entity to its export view. The inbound maps ignore
 * Id, so a mapped entity never takes its key from the source.
 */
using AutoMapper;
using ZaldeTec.Models;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Automapper.DataSetProfiles;

public sealed class DataSetFieldProfile : Profile
{
    public DataSetFieldProfile()
    {
        // This same-type copy leaves Id and EtlTableId unmapped, so when it maps onto an existing
        // instance, that instance keeps its own key and table link.
        CreateMap<DataSetField, DataSetField>()
            .ForMember(x => x.Id, opt => opt.Ignore())
            .ForMember(x => x.EtlTableId, opt => opt.Ignore());

        CreateMap<DataSetField_ByAdminRequest, DataSetField>()
            .ForMember(x => x.Id, opt => opt.Ignore());

        CreateMap<DataSetFieldViewModel, DataSetField>()
            .ForMember(x => x.Id, opt => opt.Ignore());

        CreateMap<DataSetFieldExportView, DataSetField>()
            .ForMember(x => x.Id, opt => opt.Ignore())
            .ForMember(x => x.EtlTableId, opt => opt.Ignore());

        CreateMap<DataSetField, DataSetFieldExportView>();
    }
}
