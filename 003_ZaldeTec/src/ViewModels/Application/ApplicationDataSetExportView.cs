/*
 * Serializable record of one data set placed in an exported application, with optional position
 * and size, turned back into an ApplicationDataSet entity on import.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Models;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.ViewModels.Application;

public sealed class ApplicationDataSetExportView : IImportable<ApplicationDataSet>
{
    [Required]
    [JsonPropertyName("applicationId")]
    public Guid ApplicationId { get; set; }
    
    [Required]
    [JsonPropertyName("dataSetId")]
    public int DataSetId { get; set; }
    
    [JsonPropertyName("x")]
    public int? X { get; set; }
    
    [JsonPropertyName("y")]
    public int? Y { get; set; }
    
    [JsonPropertyName("width")]
    public int? Width { get; set; }
    
    [JsonPropertyName("height")]
    public int? Height { get; set; }


    /// <summary>
    /// No fields are set here; the result depends entirely on the mapper's configuration for this
    /// type pair, including how null X, Y, Width and Height are handled.
    /// </summary>
    public ApplicationDataSet Import(IMapper mapper) => mapper.Map<ApplicationDataSet>(this);
}
