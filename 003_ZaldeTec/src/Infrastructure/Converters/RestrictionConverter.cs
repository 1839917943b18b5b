/*
 * Converts restrictions between request or response view models and repository models or entities,
 * resolving the related application before mapping. Responses load the Application, with its
 * Directory for the extended forms, from the database context. Requests resolve the external
 * application id to the internal one, with 0 when it is unknown. Creating and updating share one
 * private mapping method.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Infrastructure.Converters.Interfaces;
using ZaldeTec.Infrastructure.Mappers;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.Restrictions;

namespace ZaldeTec.Infrastructure.Converters
{
    public class RestrictionConverter : IRestrictionConverter
    {
        private readonly ZaldeTecDatabaseContext _dbContext;
        private readonly IApplicationRepository _appRepo;
        private readonly IUsersService _userService;

        public RestrictionConverter(
            ZaldeTecDatabaseContext dbContext,
            IApplicationRepository appRepo,
            IUsersService userService)
        {
            _dbContext = dbContext;
            _appRepo = appRepo;
            _userService = userService;
        }

        public async Task<RestrictionResponseViewModel> ConvertToRestrictionResponseViewModelAsync(RestrictionRepositoryModel source, CancellationToken cToken = default)
        {
            ArgumentNullException.ThrowIfNull(source);
            
            // FindAsync looks in the context's tracked entities before querying and returns null
            // if no match exists, so Application may be null here.
            source.Application = await _dbContext.Applications.FindAsync(new object[] { source.ApplicationId }, cToken);

            return source.MapToRestrictionResponseViewModel();
        }        
        
        public async Task<RestrictionExtendedResponseViewModel> ConvertToRestrictionExtendedResponseViewModelAsync(RestrictionRepositoryModel source, CancellationToken cToken = default)
        {
            ArgumentNullException.ThrowIfNull(source);
            
            // FirstAsync throws InvalidOperationException when no application has this id, unlike
            // FindAsync above.
            source.Application = await _dbContext.Applications.Include(i => i.Directory).FirstAsync(f => f.Id == source.ApplicationId, cToken);

            return source.MapToRestrictionExtendedResponseViewModel();
        }
        
        public async Task<List<RestrictionExtendedResponseViewModel>> ConvertToRestrictionExtendedResponseViewModelListAsync(IEnumerable<Restriction> source, CancellationToken cToken = default)
        {
            ArgumentNullException.ThrowIfNull(source);
            
            List<int> appIds = source.Select(r => r.ApplicationId).ToList();
            
            // Loads the matching applications and their directories into the context in one query
            // without returning them. If the restrictions are tracked by the same context, EF
            // Core's relationship fix-up fills in their Application navigations before mapping.
            await _dbContext.Applications.Include(a => a.Directory).Where(a => appIds.Contains(a.Id)).LoadAsync(cToken);

            return source.Select(r => r.MapToRestrictionExtendedResponseViewModel()).ToList();
        }

        public async Task<RestrictionRepositoryModel> ConvertToRestrictionAsync(RestrictionRequestViewModel source, CancellationToken cToken = default)
        {
            ArgumentNullException.ThrowIfNull(source);
            return await MapToRestrictionAsync(source, null, cToken);
        }
        
        public async Task<RestrictionRepositoryModel> ConvertAsync(RestrictionRequestViewModel source, RestrictionRepositoryModel destination, CancellationToken cToken = default)
        {
            ArgumentNullException.ThrowIfNull(source);
            ArgumentNullException.ThrowIfNull(destination);
            return await MapToRestrictionAsync(source, destination, cToken);
        }

        private async Task<RestrictionRepositoryModel> MapToRestrictionAsync(RestrictionRequestViewModel source,
            RestrictionRepositoryModel? destination, CancellationToken cToken)
        {
            // A null destination creates a new model. Otherwise the request overwrites the given
            // model, and that model is returned.
            RestrictionRepositoryModel result = destination is null ? source.MapToRestriction() : RestrictionMapper.Map(source, destination);

            // An unknown external application id leaves ApplicationId at 0.
            result.ApplicationId = await _appRepo.GetAppInternalIdOrNullAsync(source.ApplicationId, cToken) ?? default;

            return result;
        }
    }
}
