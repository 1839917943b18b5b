/*
 * Relationship cardinality codes 1 to 3; zero matches no member.
 */
namespace ZaldeTec.Core.Enums
{
    public enum ModelRelationshipType
    {
        OneToOne = 1,
        OneToMany = 2,
        ManyToOne = 3
    }
}
