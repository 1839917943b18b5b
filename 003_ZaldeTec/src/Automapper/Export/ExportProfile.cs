/*
 * Maps the new export configuration view model onto the old one by matching member names.
 */
using AutoMapper;
using ZaldeTec.ViewModels.Export;

namespace ZaldeTec.Automapper.Export;

public class ExportProfile : Profile
{
    public ExportProfile()
    {
        CreateMap<ExportDataConfigViewModelNew, ExportDataConfigViewModelOld>();
	}
}
