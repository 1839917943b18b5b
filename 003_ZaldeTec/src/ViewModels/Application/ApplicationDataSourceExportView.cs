/*
 * Serializable link between an exported application and a data source, holding both required
 * identifiers.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Application;

public sealed class ApplicationDataSourceExportView
{
    [Required]
    [JsonPropertyName("applicationId")]
    public Guid ApplicationId { get; set; }
    
    [Required]
    [JsonPropertyName("dataSourceId")]
    public int DataSourceId { get; set; }
}
