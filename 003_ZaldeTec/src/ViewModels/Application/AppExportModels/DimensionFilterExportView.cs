/*
 * Dimension filter in export form, naming the data set field it filters by id, its filter type and
 * its list of values. AutoMapper maps it into a DimensionFilter entity.
 */
using AutoMapper;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigsAdditional.Filters;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

public sealed class DimensionFilterExportView : IImportable<DimensionFilter>
{
    [System.ComponentModel.DataAnnotations.Required]

    [JsonPropertyName("id")]
    public int Id { get; set; }

    [System.ComponentModel.DataAnnotations.Required]

    [JsonPropertyName("dataSetFieldId")]
    public int DataSetFieldId { get; set; }

    /// <summary>
    /// The enum is written with its full namespace so the property uses the Database.Models.Enums
    /// type.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Required]

    [JsonPropertyName("type")]
    public ZaldeTec.Database.Models.Enums.DimensionFilterType Type { get; set; }

    [JsonPropertyName("values")]
    public List<string> Values { get; set; }

    public DimensionFilter Import(IMapper mapper)
    {
        return mapper.Map<DimensionFilter>(this);
    }
}
