/*
 * Output shape of a conditional format as read back: adds an int Id through IRepositoryModel<int>,
 * a target field key and the rule output models.
 */
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Repositories.RepositoryModel.ConditionalFormatting.Abstract;

namespace ZaldeTec.Repositories.RepositoryModel.ConditionalFormatting;

public sealed class ConditionalFormatOutputRepositoryModel : ConditionalFormatRepositoryModel, IRepositoryModel<int>
{
    #region IRepositoryModel<int> members

    public int Id { get; set; }

    #endregion


    /// <summary>
    /// The input model holds a nullable TargetFieldId; here the target is instead a string key.
    /// </summary>
    public string TargetFieldKey { get; set; }
    public System.Collections.Generic.ICollection<ConditionalFormattingRuleOutputRepositoryModel> Rules { get; set; }
}
