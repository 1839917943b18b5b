/*
 * Declares asynchronous conversions among restriction requests, repository models, entities and
 * response view models. A request becomes a repository model, either on its own or together with a
 * given destination model. Repository models become basic or extended responses, and a sequence of
 * Restriction entities becomes a list of extended responses.
 */
using ZaldeTec.Database.Entities;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.ViewModels.Restrictions;

namespace ZaldeTec.Infrastructure.Converters.Interfaces;

public interface IRestrictionConverter
{
    Task<RestrictionResponseViewModel> ConvertToRestrictionResponseViewModelAsync(
        RestrictionRepositoryModel source,
        CancellationToken cToken = default);

    Task<RestrictionExtendedResponseViewModel> ConvertToRestrictionExtendedResponseViewModelAsync(
        RestrictionRepositoryModel source,
        CancellationToken cToken = default);

    Task<List<RestrictionExtendedResponseViewModel>> ConvertToRestrictionExtendedResponseViewModelListAsync(
        IEnumerable<Restriction> source,
        CancellationToken cToken = default);

    /// <summary>
    /// Despite its name, this method returns a RestrictionRepositoryModel rather than a Restriction
    /// entity.
    /// </summary>
    Task<RestrictionRepositoryModel> ConvertToRestrictionAsync(
        RestrictionRequestViewModel source,
        CancellationToken cToken = default);
    
    Task<RestrictionRepositoryModel> ConvertAsync(
        RestrictionRequestViewModel source,
        RestrictionRepositoryModel destination,
        CancellationToken cToken = default);
}
