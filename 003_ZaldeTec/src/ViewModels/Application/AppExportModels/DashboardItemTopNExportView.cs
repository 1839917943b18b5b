/*
 * Top-N settings for a field in export form: a count, a merge-other flag, the other-alias text and
 * a sort type.
 */
using AutoMapper;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigsAdditional;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

public sealed class DashboardItemTopNExportView : IImportable<DashboardItemTopN>
{
    [JsonPropertyName("id")]
    public int Id { get; set; }
    [JsonPropertyName("count")]
    public int Count { get; set; }
    [JsonPropertyName("mergeOther")]
    public bool MergeOther { get; set; }
    [JsonPropertyName("otherAlias")]
    public string OtherAlias { get; set; }
    [JsonPropertyName("sortType")]
    public ConfigSortType SortType { get; set; }
    
    /// <summary>
    /// Copies the four settings by hand without the mapper. The exported Id is not carried over, so
    /// the new entity keeps its default key.
    /// </summary>
    public DashboardItemTopN Import(IMapper mapper)
    {
        return new DashboardItemTopN
        {
            Count = Count,
            MergeOther = MergeOther,
            OtherAlias = OtherAlias,
            SortType = SortType
        };
    }
}
