/*
 * Registers AutoMapper maps for admin pages: view models map onto page, access and modifier
 * entities, and page entities map onto themselves so one instance's values can be copied onto
 * another.
 */
using AutoMapper;
using ZaldeTec.Database.Entities.Admin;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.SerializationTypes.Admin;
using ZaldeTec.ViewModels.AdminSecurityRules;

namespace ZaldeTec.Automapper;

public sealed class AdminPagesProfile: Profile
{
    public AdminPagesProfile()
    {
        CreateMap<AdminPageViewModel, AdminPage>();
        CreateMap<AdminPageViewModel, AdminPageAccess>();
        CreateMap<AdminPage, AdminPage>();
        // The Modifier string is not copied by name but converted through
        // NamingHelper.GetEnumByDescription into an AllowOperationType value.
        CreateMap<ModifierViewModel, AdminPageModifier>().ForMember(dest => dest.Modifier, opt => opt.MapFrom(src => NamingHelper.GetEnumByDescription<AllowOperationType>(src.Modifier)));
        CreateMap<AdminPages, AdminPages>();
    }
}
