/*
 * Registers same-type maps so AutoMapper can copy EntryAttribute and EntryAttributes objects into
 * new or existing instances.
 */
using AutoMapper;
using ZaldeTec.SerializationTypes.UserConnector;

namespace ZaldeTec.Automapper;

public sealed class EnrtyAttributesProfile : Profile
{
    public EnrtyAttributesProfile()
    {
        CreateMap<EntryAttribute, EntryAttribute>();
        
        CreateMap<EntryAttributes, EntryAttributes>();
    }
}
