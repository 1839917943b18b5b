using System.Text.Json.Serialization;
using AutoMapper;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

/// <summary>
/// Export shape of one condition of a security rule (on a resource attribute or on a user attribute).
/// </summary>
public sealed class SecurityFilterExportView : IImportable<SecurityFilter>
{
    [JsonPropertyName("attribute")]
    public string Attribute { get; set; }

    [JsonPropertyName("filterType")]
    public FilterType FilterType { get; set; }

    [JsonPropertyName("values")]
    public List<string> Values { get; set; } = [];

    [JsonPropertyName("join")]
    public FilterJoinType? Join { get; set; }

    public SecurityFilter Import(IMapper mapper)
    {
        return mapper.Map<SecurityFilter>(this);
    }
}
