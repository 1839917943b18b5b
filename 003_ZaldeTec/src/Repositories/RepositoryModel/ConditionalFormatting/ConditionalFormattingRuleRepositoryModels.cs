using System.Text.Json;
using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Repositories.RepositoryModel.ConditionalFormatting;

/// <summary>
/// A rule of a conditional format as read: the fields it compares are given by their flat data
/// keys. Formula is the key of the source field; MinFlatKey and MaxFlatKey are null when the rule
/// has no such bound.
/// </summary>
public sealed class ConditionalFormattingRuleOutputRepositoryModel : IRepositoryModel<int>
{
    public int Id { get; set; }
    public string Key { get; set; }
    public JsonDocument Then { get; set; }
    public int SortOrder { get; set; }
    public string Formula { get; set; }
    public string? MinFlatKey { get; set; }
    public string? MaxFlatKey { get; set; }
}

/// <summary>
/// A rule of a conditional format as written: the fields it compares are given by their ids.
/// </summary>
public sealed class ConditionalFormattingRuleInputRepositoryModel
{
    public string Key { get; set; }
    public JsonDocument Then { get; set; }
    public int SortOrder { get; set; }
    public int SourceFieldId { get; set; }
    public int? MinFieldId { get; set; }
    public int? MaxFieldId { get; set; }
}
