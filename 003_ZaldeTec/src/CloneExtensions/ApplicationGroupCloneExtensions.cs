/*
 * Makes a new ApplicationGroup link with a default Id that points at the same group and
 * application as the source, both by id and through the same navigation objects.
 */
using ZaldeTec.Database.Entities;

namespace ZaldeTec.CloneExtensions
{
    public static class ApplicationGroupCloneExtensions
    {
        public static ApplicationGroup Clone(this ApplicationGroup applicationGroup)
        {
            return new ApplicationGroup
            {
                Id = default,
                GroupId = applicationGroup.GroupId,
                Group = applicationGroup.Group,
                ApplicationId = applicationGroup.ApplicationId,
                Application = applicationGroup.Application
            };
        }
    }
}
