/*
 * Model relationship kinds, written to JSON by name; None is 0 and therefore the default.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.DTOs.ModelDTOs.RelationshipsDTOs;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ModelRelationshipType : byte
{
    None,
    OneToOne,
    OneToMany,
    ManyToOne
}
