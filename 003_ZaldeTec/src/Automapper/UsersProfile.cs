/*
 * Registers AutoMapper maps that turn user entities and DTOs into admin page view models and the
 * login response.
 */
using AutoMapper;
using ZaldeTec.DTOs.UsersDTOs;
using ZaldeTec.SerializationTypes.Responses;
using ZaldeTec.ViewModels.Application.AdminPageViewModels;
using System.Text.Json;

namespace ZaldeTec.Automapper
{
    public sealed class UsersProfile : Profile
    {
        public UsersProfile()
        {
            // Name is filled from UserName, and the other members map by matching names.
            CreateMap<Database.Entities.Identity.ZaldeTecUser, AdminPageUserViewModel>()
                .ForMember(dest => dest.Name, opt => opt.MapFrom(u => u.UserName));

            // ReverseMap also registers the map from the view model back to the DTO.
            CreateMap<AdminPageUserDto, AdminPageUserViewModel>().ReverseMap();

            // User gets a new object holding only the authentication type as text, and Pages is
            // filled from AccessibleSections.
            CreateMap<AuthenticatedUserDto, UserLoginResponse>()
                .ForMember(
                    dest => dest.User,
                    opt => opt.MapFrom(src =>
                        new UserLoginResponseUserData
                        {
                            AuthType = src.AuthenticationType.ToString()
                        }
                    )
                )
                .ForMember(
                    dest => dest.Pages,
                    opt => opt.MapFrom(src => src.AccessibleSections)
                );
        }
    }

}
