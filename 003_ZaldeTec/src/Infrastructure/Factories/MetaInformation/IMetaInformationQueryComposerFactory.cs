/*
 * Contract that picks a meta-information query composer by the requested kind of meta-information.
 */
using ZaldeTec.QueryComposers.MetaInformation;
using ZaldeTec.SerializationTypes.Enums;

namespace ZaldeTec.Infrastructure.Factories.MetaInformation
{
    public interface IMetaInformationQueryComposerFactory
    {
        IMetaInformationQueryComposer Create(MetaInformationType metaInformationType);
    }
}
