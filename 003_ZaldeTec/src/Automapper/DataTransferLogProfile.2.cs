/*
 * Maps a data transfer log entry to its view model, copying the Log text into Message.
 */
using AutoMapper;
using ZaldeTec.Models;
using ZaldeTec.ViewModels.Etl;

namespace ZaldeTec.Automapper;

public sealed class DataTransferLogProfile : Profile
{
    public DataTransferLogProfile()
    {
        CreateMap<DataTransferLog, DataTransferLogViewModel>().ForMember(vm => vm.Message,m => m.MapFrom(e => e.Log));
    }
}
