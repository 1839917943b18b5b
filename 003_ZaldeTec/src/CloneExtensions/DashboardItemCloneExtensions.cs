/*
 * Clones a DashboardItem with a same-type AutoMapper map that skips Id, the Dashboard navigation,
 * ParentItemId and NavigationAction, so these stay at their defaults on the copy.
 */
using AutoMapper;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.CloneExtensions
{
    public static class DashboardItemCloneExtensions
    {
        public static DashboardItem Clone(this DashboardItem dashboardItem)
        {
            var configMapper = new MapperConfiguration(cfg =>
            {
                // Because ParentItemId and Dashboard are not copied, the clone is not attached to
                // any parent item or dashboard until it is linked.
                cfg.CreateMap<DashboardItem, DashboardItem>()
                    .ForMember(x => x.Id, opt => opt.Ignore())
                    .ForMember(x => x.Dashboard, opt => opt.Ignore())
                    .ForMember(x => x.ParentItemId, opt => opt.Ignore())
                    .ForMember(x => x.NavigationAction, opt => opt.Ignore());
            });

            var configurationCloneMapper = new Mapper(configMapper);
            var dashboardItemCloned = configurationCloneMapper.Map<DashboardItem>(dashboardItem);

            return dashboardItemCloned;
        }
    }
}
