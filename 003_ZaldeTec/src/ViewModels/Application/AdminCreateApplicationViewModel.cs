using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Application;

/// <summary>
/// An administrator's request to create an application for a user; it is placed in that user's
/// personal directory.
/// </summary>
public sealed class AdminCreateApplicationViewModel
{
    public string Name { get; set; }

    public string Description { get; set; }

    /// <summary>
    /// Owner of the new application.
    /// </summary>
    public string UserId { get; set; }

    /// <summary>
    /// Icon as a base64 string.
    /// </summary>
    public string Icon { get; set; }

    /// <summary>
    /// The decoded icon, filled from Icon on the server and kept out of JSON bodies.
    /// </summary>
    [JsonIgnore]
    public byte[] IconFileArray { get; set; }
}
