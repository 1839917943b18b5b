/*
 * Registers AutoMapper maps into the DataSetField entity from another entity, an admin request, a
 * view model and an export view, plus the entity-to-export-view map back.
 */
using AutoMapper;
using ZaldeTec.Database.Entities;
using ZaldeTec.ViewModels.Application.AppExportModels;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Automapper.DataSetProfiles;

public sealed class DataSetFieldProfile : Profile
{
    public DataSetFieldProfile()
    {
        // Ignoring Id and EtlTableId leaves the target's own keys in place when one field's values
        // are copied onto another.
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
