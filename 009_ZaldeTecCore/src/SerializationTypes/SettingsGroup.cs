/*
 * Wraps settings of type T for JSON, serializing a read-only title computed from them on each
 * read.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.SerializationTypes
{
    public record SettingsGroup<T>
    where T : ISettingsGroupMetadata, new()
    {
        [JsonPropertyName("title")]
        public string Title => Settings.Title();

        [JsonPropertyName("settings")]
        public T Settings { get; init; }

        public SettingsGroup()
        {
            // The new() constraint lets each group start with default settings unless an
            // initializer replaces them.
            Settings = new T();
        }
    }
}
