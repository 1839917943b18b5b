using System.Text.Json.Serialization;
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigs;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

/// <summary>
/// Export shape of an expression nested in another one. Child carries the child expression, so the
/// importer can create it when the target server does not hold it yet.
/// </summary>
public sealed class NestedExpressionReferencesExportView : IImportable<NestedExpressionReference>
{
    [JsonPropertyName("parentId")]
    public int ParentId { get; set; }

    [JsonPropertyName("childId")]
    public int ChildId { get; set; }

    [JsonPropertyName("child")]
    public ExpressionExportView? Child { get; set; }

    public NestedExpressionReference Import(IMapper mapper)
    {
        return new NestedExpressionReference
        {
            ParentId = ParentId,
            ChildId = ChildId
        };
    }
}
