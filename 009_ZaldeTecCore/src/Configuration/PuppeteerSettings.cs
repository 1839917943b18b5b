using System.Text.Json.Serialization;
using ZaldeTec.Core.Configuration.Interfaces;

namespace ZaldeTec.Core.Configuration;

/// <summary>
/// Settings of the PDF export browser. The code binds the section and reads no member of it.
/// </summary>
public sealed class PuppeteerSettings : ISettings
{
    /// <inheritdoc/>
    [JsonIgnore]
    public string Section => "Puppeteer";
}
