/*
 * Record of pivot settings for one dashboard item field, holding a sort choice, an integer
 * ApplyFor value, a key and an optional stack of sorting columns.
 */
using System.ComponentModel.DataAnnotations;
using ZaldeTec.Models.DataConfigsAdditional;
using ZaldeTec.Repositories.RepositoryModel.Interface;

namespace ZaldeTec.Repositories.RepositoryModel;

public record PivotDataSettingsRepositoryModel : IDataSettingsRepositoryModel
{
    public int Id { get; set; }

    /// <summary>
    /// An int can never be null, so this attribute is satisfied by any value, including 0.
    /// </summary>
    [Required]
    public int DashboardItemFieldId { get; set; }

    public int SortId { get; set; }

    public DashboardItemSort Sort { get; set; }

    public int ApplyFor { get; set; }

    public string Key { get; set; } = default!;

    /// <summary>
    /// This is null when no sorting columns are given, because unlike Key it has no default.
    /// </summary>
    public List<string>? SortingColumnStack { get; set; }
}
