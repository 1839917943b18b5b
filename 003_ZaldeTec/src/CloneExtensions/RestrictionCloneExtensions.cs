/*
 * Copies a Restriction through a same-type AutoMapper map that skips Id, so the result keeps a new
 * instance's default key; the configuration is rebuilt per call.
 */
using ZaldeTec.Database.Entities;

namespace ZaldeTec.CloneExtensions;

public static class RestrictionCloneExtensions
{
    public static Restriction Clone(this Restriction restriction)
    {
        var config = new AutoMapper.MapperConfiguration(cfg =>
        {
            cfg.CreateMap<Restriction, Restriction>()
               .ForMember(
                    x => x.Id,
                    opt => opt.Ignore());
        });

        return config.CreateMapper().Map<Restriction>(restriction);
    }
}
