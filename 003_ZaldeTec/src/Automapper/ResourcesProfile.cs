/*
 * Declares a two-way map between the resource-modifier DTO and its view model.
 */
using AutoMapper;
using ZaldeTec.DTOs.ResourcesDTOs;
using ZaldeTec.ViewModels;

namespace ZaldeTec.Automapper;

public sealed class ResourcesProfile : Profile
{
    public ResourcesProfile() 
    {
        CreateMap<ResourceModifierDTO, ResourceModifierViewModel>().ReverseMap();
    }
}
