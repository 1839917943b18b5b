/*
 * Maps filter bookmarks to their export view and back, so bookmarks can be exported and imported.
 */
using AutoMapper;
using ZaldeTec.Models;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Automapper;

public sealed class FilterBookmarkProfile : Profile
{
    public FilterBookmarkProfile()
    {
        CreateMap<FilterBookmark, FilterBookmarkExportView>();
        // On import, Id is left untouched whatever the export view holds.
        CreateMap<FilterBookmarkExportView, FilterBookmark>().ForMember(d => d.Id, opt => opt.Ignore());
    }
}
