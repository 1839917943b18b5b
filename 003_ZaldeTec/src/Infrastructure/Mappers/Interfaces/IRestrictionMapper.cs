/*
 * Asynchronous mapping contract between Restriction entities and their request or response view
 * models, with basic and extended response forms.
 */
using System.Collections.Generic;
using ZaldeTec.Models;
using ZaldeTec.ViewModels.Restrictions;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Infrastructure.Mappers.Interfaces;

/// <summary>
/// Интеффейс маппера для ограничений по ограничениям
/// </summary>
public interface IRestrictionMapper
{
    Task<RestrictionResponseViewModel> MapToRestrictionResponseViewModelAsync(Restriction source, CancellationToken cToken = default);
    Task<RestrictionExtendedResponseViewModel> MapToRestrictionExtendedResponseViewModelAsync(Restriction source, CancellationToken cToken = default);
    /// <summary>
    /// List form of the extended mapping, taking any IEnumerable of restrictions.
    /// </summary>
    Task<List<RestrictionExtendedResponseViewModel>> MapToRestrictionExtendedResponseViewModelListAsync(IEnumerable<Restriction> source, CancellationToken cToken = default);
    Task<Restriction> MapToRestrictionAsync(RestrictionRequestViewModel source, CancellationToken cToken = default);
    /// <summary>
    /// Update overload: maps the request onto an existing Restriction, where MapToRestrictionAsync
    /// creates a new one.
    /// </summary>
    Task<Restriction> MapAsync(RestrictionRequestViewModel source, Restriction destination, CancellationToken cToken = default);
}
