/*
 * Clones an ApplicationDataSet with an AutoMapper mapper built only from
 * ApplicationDataSetProfile, so that profile decides which members are copied or skipped.
 */
using AutoMapper;
using ZaldeTec.Automapper;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.CloneExtensions
{
    public static class ApplicationDataSetCloneExtensions
    {
        public static ApplicationDataSet Clone(this ApplicationDataSet applicationDataSet)
        {
            var configMapper = new MapperConfiguration(cfg =>
            {
                cfg.AddProfile(typeof(ApplicationDataSetProfile));
            });

            var configurationCloneMapper = new Mapper(configMapper);
            // Mapping to the same type returns a new ApplicationDataSet that is filled according
            // to the profile's rules.
            var applicationDataSetCloned = configurationCloneMapper.Map<ApplicationDataSet>(applicationDataSet);

            return applicationDataSetCloned;
        }
    }
}
