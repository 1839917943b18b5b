/*
 * Per-user filter state for one Application, stored in jsonb as a list of lists of DataConfigItem.
 * Both the class and that property are marked Obsolete, and their attributes name the
 * replacements.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ZaldeTec.Core.SerializationTypes.DashboardItem;

namespace ZaldeTec.Database.Entities;

[Obsolete("Use UserFilter instead")]
public sealed class AppliedUserFilter
{
    [Key]
    public int Id { get; set; }
    public string UserId { get; set; }
    public int ApplicationId { get; set; }
    public Application Application { get; set; }

    [Column(TypeName = "jsonb")]
    [Obsolete(
        "Использовать DimensionFilter в связке с UserFilter через сервис IUserFilterService.GetUserFilterAsync")]
    public List<List<DataConfigItem>>? AppliedFiltersTyped { get; set; }
}
