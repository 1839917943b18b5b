/*
 * Input shape of a conditional format: adds to the shared base an optional target field id and the
 * rule input models to store.
 */
using ZaldeTec.Repositories.RepositoryModel.ConditionalFormatting.Abstract;

namespace ZaldeTec.Repositories.RepositoryModel.ConditionalFormatting;

public sealed class ConditionalFormatInputRepositoryModel : ConditionalFormatRepositoryModel
{
    public int? TargetFieldId { get; set; }
    public System.Collections.Generic.ICollection<ConditionalFormattingRuleInputRepositoryModel> Rules { get; set; }
}
