using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZaldeTec.DTOs.FilesDTOs
{
    /// <summary>
    /// The parameters of a data file. For a package (a mask or a folder of files) they are those of
    /// its first file and Count is the number of files; with no file found all three are empty.
    /// </summary>
    public sealed record FileParameters
    {
        [JsonPropertyName("file_name")]
        public string? FileName { get; set; }

        [JsonPropertyName("parameters")]
        public IDictionary<string, List<string>>? Parameters { get; set; }

        [JsonPropertyName("count")]
        public int Count { get; set; }
    }
}
