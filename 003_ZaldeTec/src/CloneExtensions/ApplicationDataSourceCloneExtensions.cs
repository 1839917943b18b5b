/*
 * Copies an ApplicationDataSource with a same-type AutoMapper map that copies every member except
 * Id.
 */
using AutoMapper;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.CloneExtensions
{
    public static class ApplicationDataSourceCloneExtensions
    {
        public static ApplicationDataSource Clone(this ApplicationDataSource applicationDataSource)
        {
            var configMapper = new MapperConfiguration(cfg =>
            {
                // Because Id is ignored, the new object keeps its default Id and does not take the
                // source's key.
                cfg.CreateMap<ApplicationDataSource, ApplicationDataSource>()
                    .ForMember(x => x.Id, opt => opt.Ignore());
            });

            var configurationCloneMapper = new Mapper(configMapper);
            // The result is a separate instance, not the source object.
            var datasourceCloned = configurationCloneMapper.Map<ApplicationDataSource>(applicationDataSource);

            return datasourceCloned;
        }
    }
}
