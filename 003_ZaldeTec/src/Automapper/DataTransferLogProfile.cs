/*
 * Maps transfer log entities to view models, putting the entity's Log text into Message.
 */
using AutoMapper;
using ZaldeTec.Database.Entities;
using ZaldeTec.ViewModels.Etl;

namespace ZaldeTec.Automapper;

public sealed class DataTransferLogProfile : Profile
{
    public DataTransferLogProfile()
    {
        CreateMap<DataTransferLog, DataTransferLogViewModel>().ForMember(vm => vm.Message, opt => opt.MapFrom(e => e.Log));
    }
}
