/*
 * Bundles a query builder with a flag for whether a join or union transform was applied and the
 * resulting field list; as a readonly struct with init properties, its values are fixed once it is
 * built.
 */
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;
using System.Collections.Generic;

namespace ZaldeTec.DataHandlers.POCO
{
    public readonly struct QueryTransformationInfoObject
    {
        public QueryTransformationInfoObject(QueryBuilder query, bool hasJoinOrUnionTransform, IReadOnlyCollection<QueryFieldData> transformedResultFields)
        {
            Query = query;
            HasJoinOrUnionTransform = hasJoinOrUnionTransform;
            TransformedResultFields = transformedResultFields;
        }

        public QueryBuilder Query { get; init; }

        public bool HasJoinOrUnionTransform { get; init; }

        public IReadOnlyCollection<QueryFieldData> TransformedResultFields { get; init; }
    }
}
