/*
 * Top-N settings: row count, whether to merge the remainder and its alias.
 */
namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Interface;

public interface ITopNDataConfigItemProperties
{
    int Count { get; set; }
    bool MergeOther { get; set; }
    string? OtherAlias { get; set; }
}
