/*
 * An open generic map lets any PagedList<T> map to PagedList<U>, relying on the element maps
 * declared elsewhere.
 */
using AutoMapper;
using ZaldeTec.Core.Query;

namespace ZaldeTec.Automapper
{
    public sealed class PagedListProfile : Profile
    {
        public PagedListProfile()
        {
            CreateMap(typeof(PagedList<>), typeof(PagedList<>));
        }
    }
}
