/*
 * The two filter forms in query construction: an expression or a subquery.
 */
namespace ZaldeTec.SerializationTypes.QueryConstruction {
    public enum FilterBehaviour {
        Expression,
        SubQuery
    }
}
