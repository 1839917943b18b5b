using System.Text.Json.Serialization;
using ZaldeTec.Core.Configuration.Interfaces;

namespace ZaldeTec.Core.Configuration;

/// <summary>
/// Folders the server writes to.
/// </summary>
public sealed class FoldersSettings : ISettings
{
    /// <inheritdoc/>
    [JsonIgnore]
    public string Section => "Folders";

    /// <summary>
    /// Uploaded images, served at /uploaded_images.
    /// </summary>
    public string? ImageStorage { get; init; }

    /// <summary>
    /// Files made by background processes, served at /uploaded_artefacts.
    /// </summary>
    public string? BackgroundProcessArtefacts { get; init; }

    /// <summary>
    /// Security audit records written as files.
    /// </summary>
    public string? SecurityAuditRecords { get; init; }

    /// <summary>
    /// Temporary files.
    /// </summary>
    public string? TemporaryFolder { get; init; }
}
