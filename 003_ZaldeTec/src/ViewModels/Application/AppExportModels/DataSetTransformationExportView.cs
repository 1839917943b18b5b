/*
 * One transformation step of a data set in export form: its position by SortOrder, a transform
 * type name, a timestamp, the parameters as a TransformParameters object and an error flag. Import
 * hands the object to AutoMapper to build a DataSetTransformation.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Models;
using System.Text.Json.Serialization;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

public sealed class DataSetTransformationExportView : IImportable<DataSetTransformation>
{
    [System.ComponentModel.DataAnnotations.Required]

    [JsonPropertyName("sortOrder")]
    public int SortOrder { get; set; }

    [System.ComponentModel.DataAnnotations.Required]

    [JsonPropertyName("transformType")]
    public string TransformType { get; set; }

    [System.ComponentModel.DataAnnotations.Required]

    [JsonPropertyName("timeStamp")]
    public DateTime TimeStamp { get; set; }

    [System.ComponentModel.DataAnnotations.Required]

    [JsonPropertyName("transformation")]
    public TransformParameters Transformation { get; set; }

    [JsonPropertyName("hasError")]
    public bool HasError { get; set; }


    public DataSetTransformation Import(IMapper mapper)
    {
        return mapper.Map<DataSetTransformation>(this);
    }
}
