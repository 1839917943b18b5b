/*
 * Registers AutoMapper maps both ways between user filters and their export view, copying every
 * property matched by name with nothing ignored.
 */
using AutoMapper;
using ZaldeTec.Models.DataConfigsAdditional.Filters;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional.Filters
{
    public class UserFilterProfile : Profile
    {
        public UserFilterProfile()
        {
            CreateMap<UserFilter, UserFilterExportView>();
            CreateMap<UserFilterExportView, UserFilter>();
        }
    }
}
