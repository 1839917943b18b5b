/*
 * Copies a FilterBookmark with a same-type AutoMapper map that copies every member except Id,
 * which the new instance keeps at its default.
 */
using AutoMapper;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.CloneExtensions
{
    public static class FilterBookmarkCloneExtensions
    {
        public static FilterBookmark Clone(this FilterBookmark filterBookmark)
        {
            var configMapper = new MapperConfiguration(cfg =>
            {
                cfg.CreateMap<FilterBookmark, FilterBookmark>()
                    .ForMember(x => x.Id, opt => opt.Ignore());
            });

            var configurationCloneMapper = new Mapper(configMapper);
            // The result is a new FilterBookmark, not the source object.
            var filterBookmarkCloned = configurationCloneMapper.Map<FilterBookmark>(filterBookmark);

            return filterBookmarkCloned;
        }
    }
}
