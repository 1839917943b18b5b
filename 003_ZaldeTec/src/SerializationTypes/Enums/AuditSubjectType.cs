/*
 * Audit subject kinds, written to JSON by name ("User", "UserGroup") instead of number.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.SerializationTypes.Enums
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum AuditSubjectType
    {
        User = 1,
        UserGroup
    }
}
