/*
 * Declares AutoMapper maps in both directions between the SecurityFilter entity and its export
 * view, matching members by name.
 */
using AutoMapper;
using ZaldeTec.Database.Entities;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.Automapper
{
    public sealed class SecurityFilterProfile : Profile
    {
        public SecurityFilterProfile()
        {
            CreateMap<SecurityFilterExportView, SecurityFilter>();
            CreateMap<SecurityFilter, SecurityFilterExportView>();
        }
    }
}
