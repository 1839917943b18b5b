/*
 * Record with pivot data settings for one dashboard item field, shaped like the other
 * IDataSettingsRepositoryModel records. It refers to its sort both by SortId and as a
 * DashboardItemSort object.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using ZaldeTec.Database.Entities.DataConfigsAdditional;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Repositories.RepositoryModel.Interface;

namespace ZaldeTec.Repositories.RepositoryModel;

public record PivotDataSettingsRepositoryModel : IDataSettingsRepositoryModel
{
    public int Id { get; set; }

    [Required]
    public int DashboardItemFieldId { get; set; }

    public int SortId { get; set; }
    public DashboardItemSort Sort { get; set; } = default!;

    public int ApplyFor { get; set; }

    public string Key { get; set; } = default!;

    /// <summary>
    /// This is null until set, since default! only silences the compiler.
    /// </summary>
    public List<string> SortingColumnStack { get; set; } = default!;
}
