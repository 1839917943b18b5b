/*
 * Maps note requests to entities, note entities to responses, and a paged list of note users to
 * its response.
 */
using AutoMapper;
using ZaldeTec.Core.Query;
using ZaldeTec.Database.Entities;
using ZaldeTec.ViewModels.Note;

namespace ZaldeTec.Automapper
{
    public sealed class NoteProfile : Profile
    {
        public NoteProfile()
        {
            CreateMap<NoteRequest, Note>();
            CreateMap<Note, NoteResponse>();
            CreateMap<Note, NoteResponse>()
                .ForMember(dest => dest.Users, opt => opt.MapFrom(src => src.Users.ToList()));
            // Copies the page data and the total count, so callers can see how many items exist
            // beyond the current page.
            CreateMap<PagedList<NoteUser>, NoteUserResponse>()
                .ForMember(dest => dest.Data, opt => opt.MapFrom(src => src.Data))
                .ForMember(dest => dest.TotalCount, opt => opt.MapFrom(src => src.TotalCount));
        }
    }
}
