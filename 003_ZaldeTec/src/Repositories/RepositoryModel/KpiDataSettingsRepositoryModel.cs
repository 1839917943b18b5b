/*
 * Record linking one dashboard item field to a card sort, shared with other settings records
 * through IDataSettingsRepositoryModel.
 */
using System.ComponentModel.DataAnnotations;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Repositories.RepositoryModel.Interface;

namespace ZaldeTec.Repositories.RepositoryModel;

public record KpiDataSettingsRepositoryModel : IDataSettingsRepositoryModel
{
    public int Id { get; set; }

    [Required]
    public int DashboardItemFieldId { get; set; }

    public int CardSortId { get; set; }
}
