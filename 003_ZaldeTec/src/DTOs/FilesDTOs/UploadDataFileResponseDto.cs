/*
 * Shapes a JSON response holding an uploaded data file's name and a string-keyed map of string
 * lists.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZaldeTec.DTOs.FilesDTOs
{
    public sealed record UploadDataFileResponseDto
    {
        /// <summary>
        /// Both properties are required, so every object initializer must set them.
        /// </summary>
        [JsonPropertyName("file_name")]
        public required string FileName { get; set; }

        [JsonPropertyName("parameters")]
        public required IDictionary<string, List<string>> Parameters { get; set; }
    }
}
