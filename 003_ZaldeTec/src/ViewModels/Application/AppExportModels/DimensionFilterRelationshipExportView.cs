/*
 * Relationship between two dimension filters in export form, naming the left and right filters by
 * id and the join type between them. AutoMapper builds the DimensionFilterRelationship entity on
 * import.
 */
using AutoMapper;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigsAdditional.Filters;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

public sealed class DimensionFilterRelationshipExportView : IImportable<DimensionFilterRelationship>
{
    [JsonPropertyName("leftFilterId")]
    public int LeftFilterId { get; set; }

    [JsonPropertyName("rightFilterId")]
    public int RightFilterId { get; set; }

    [JsonPropertyName("joinType")]
    public JoinType JoinType { get; set; }

    public DimensionFilterRelationship Import(IMapper mapper)
    {
        return mapper.Map<DimensionFilterRelationship>(this);
    }
}
