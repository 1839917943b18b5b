/*
 * Cardinality of a model relationship, starting at OneToOne 1; the default value 0 names no
 * member.
 */
namespace ZaldeTec.Core.Enums;

public enum ModelRelationshipType
{
    OneToOne = 1,

    OneToMany,

    ManyToOne
}
