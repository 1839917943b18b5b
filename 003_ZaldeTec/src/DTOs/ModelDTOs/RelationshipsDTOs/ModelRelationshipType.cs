using System.Text.Json.Serialization;

namespace ZaldeTec.DTOs.ModelDTOs.RelationshipsDTOs;

/// <summary>
/// 	Тип связи в модели.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ModelRelationshipType : byte
{
    /// <summary>
    /// None is 0, the default. JSON carries member names, so renaming a member changes the wire
    /// format.
    /// </summary>
    None,
    OneToOne,
    OneToMany,
    ManyToOne
}
