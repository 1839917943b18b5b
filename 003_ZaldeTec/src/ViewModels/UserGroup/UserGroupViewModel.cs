/*
 * Describes a user group for JSON, carrying its id, name, optional description, connector type,
 * connector names and creation date under fixed camelCase property names.
 */
using ZaldeTec.SerializationTypes.Enums;

namespace ZaldeTec.ViewModels.UserGroup
{
    public sealed record UserGroupViewModel
    {
        /// <summary>
        /// Id and Name are required members, so every object initializer must set them; the
        /// default! initializers do not count.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public required int Id { get; set; } = default!;

        [System.Text.Json.Serialization.JsonPropertyName("name")]
        public required string Name { get; set; } = default!;

        [System.Text.Json.Serialization.JsonPropertyName("description")]
        public string? Description { get; set; } = default!;

        [System.Text.Json.Serialization.JsonPropertyName("connectorType")]
        public ConnectorType ConnectorType { get; set; } = default!;

        /// <summary>
        /// Stays null unless assigned, despite the non-nullable type.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("connectors")]
        public List<string> Connectors { get; set; } = default!;

        [System.Text.Json.Serialization.JsonPropertyName("dateCreated")]
        public DateTime? DateCreated { get; set; } = default!;
    }
}
