/*
 * Builds the meta-information query builder, or returns a default value instead.
 */
using ZaldeTec.QueryBuilders;

namespace ZaldeTec.QueryComposers.MetaInformation
{
    public interface IMetaInformationQueryComposer
    {
        QueryBuilder ConstructMetaInformationQueryOrDefault();
    }
}
