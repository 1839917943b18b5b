/*
 * Maps filter bookmarks to their export view and back. On import Id is ignored, so the destination
 * keeps its own Id rather than the exported one.
 */
using AutoMapper;
using ZaldeTec.Database.Entities;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.Automapper;

public sealed class FilterBookmarkProfile : Profile
{
    public FilterBookmarkProfile()
    {
        CreateMap<FilterBookmark, FilterBookmarkExportView>();
        CreateMap<FilterBookmarkExportView, FilterBookmark>()
            .ForMember(d => d.Id, opt => opt.Ignore());
    }
}
