/*
 * Registers same-type maps for EntryAttribute and EntryAttributes, which let AutoMapper copy one
 * instance's members onto another of the same type.
 */
using AutoMapper;
using ZaldeTec.SerializationTypes.UserConnector;
using EntryAttributes = ZaldeTec.SerializationTypes.UserConnector.EntryAttributes;

namespace ZaldeTec.Automapper;

public sealed class EnrtyAttributesProfile : Profile
{
    public EnrtyAttributesProfile()
    {
        CreateMap<EntryAttribute, EntryAttribute>();
        CreateMap<EntryAttributes, EntryAttributes>();
    }
}
