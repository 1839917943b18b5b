/*
 * Maps user filter entities to and from their export views, copying members matched by name with
 * no exclusions.
 */
using AutoMapper;
using ZaldeTec.Database.Entities.DataConfigsAdditional.Filters;
using ZaldeTec.ViewModels.Application.AppExportModels;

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
