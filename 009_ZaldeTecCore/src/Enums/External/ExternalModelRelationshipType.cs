/*
 * Model relationship cardinalities numbered 1 to 3; the default zero is unnamed.
 */
namespace ZaldeTec.Core.Enums.External
{
    public enum ExternalModelRelationshipType
    {
        OneToOne = 1,
        OneToMany = 2,
        ManyToOne = 3
    }
}
